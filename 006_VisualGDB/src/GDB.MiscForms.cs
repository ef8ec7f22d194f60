/*
 * Dialog for choosing a GDB executable, the computer that holds it and extra environment
 * variables. The constructor loads the host settings into the host selector and runs
 * OnRemoteHostChanged once. The selector's SettingsChanged event reruns it later, so the path box
 * always browses the currently chosen host. OnAccept checks the environment text and keeps the
 * dialog open if it does not parse. Project-context queries are passed through to the browser
 * given to the constructor.
 */
using System;
using System.Windows.Forms;

internal class RemoteHostExecutableForm : BaseForm, IProjectContextSource
{
	private IProjectContextSource browser;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Label label1;
	private PathTextBox gdbPathEdit;
	private System.Windows.Forms.Label label2;
	private ListEditorControl env;
	private RemoteHostEditControl remote;
	private System.Windows.Forms.Label label3;

	public ZalmeZa.Commands.RemoteHostSettings RemoteHost { get { return remote.Settings; } }

	public RemoteHostExecutableForm(ZalmeZa.Commands.RemoteHostSettings project, bool enableRemoteSetting, IProjectContextSource browser)
	{
		InitializeComponent();
		this.browser = browser;
		this.remote.Settings = project;
		this.remote.Enabled = enableRemoteSetting;
		// Null arguments are fine here because the handler ignores them; this sets
		// gdbPathEdit.ShowRemote before the user touches anything, so it must come after
		// InitializeComponent.
		OnRemoteHostChanged(null, null);
	}

	protected override void OnAccept(object sender, EventArgs e)
	{
		base.OnAccept(sender, e);

		ZalmeZa.Commands.ModifiedEnvirionment env;
		if(!ZalmeZa.Commands.ModifiedEnvirionment.TestConversionFromSingleString(this.env.Text, out env))
		{
			MessageDialogs.ShowError("The environment needs to consist of variable and value pairs!\nAn example environment is \"VAL1=VAL1|VAR2=VAL2\".", new object[0]);
			// Setting DialogResult back to None after base.OnAccept stops the form from closing,
			// letting the user correct the text.
			this.DialogResult = DialogResult.None;
		}
	}

	public string ExecutablePath
	{
		get
		{
			return gdbPathEdit.Text;
		}
		set
		{
			gdbPathEdit.Text = value;
		}
	}

	public ZalmeZa.Commands.ModifiedEnvirionment Environment
	{
		get
		{
			// The text is parsed again on every read; it is the same text OnAccept already
			// checked.
			return ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(env.Text);
		}
		set
		{
			// A null environment leaves the box empty.
			if (value == null)
				env.Text = "";
			else
				env.Text = value.ToString();
		}
	}


	private void OnRemoteHostChanged(object sender, EventArgs e)
	{
		ZalmeZa.Commands.RemoteHostSettings remote = this.remote.Settings;

		try
		{
			if (browser != null && browser.CanCreateProjectContext)
			{
				ProjectContext3 cntx = browser.GetMostRecentProjectContext();
				var transformer = cntx != null ? cntx.CommandTransformer : null;
				// A clone from the project's CommandTransformer takes priority; a null context,
				// transformer or clone falls back to the selector's own settings.
				remote = (transformer != null ? transformer.cloneForRemoteHost(remote) : null) ?? remote;
			}
		}
		catch (Exception ex)
		{
			// On an exception the error is reported and the selector's settings are still applied
			// below.
			MessageDialogs.HandleException(ex);
		}

		gdbPathEdit.ShowRemote = remote;
	}

	public ProjectContext3 GetMostRecentProjectContext()
	{
		return browser == null ? null : browser.GetMostRecentProjectContext();
	}

	/// <summary>
	/// False when no browser was supplied.
	/// </summary>
	public bool CanCreateProjectContext { get { return browser != null && browser.CanCreateProjectContext; } }

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.label1 = new System.Windows.Forms.Label();
		this.gdbPathEdit = new PathTextBox();
		this.label2 = new System.Windows.Forms.Label();
		this.env = new ListEditorControl();
		this.remote = new RemoteHostEditControl();
		this.label3 = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 40);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(136, 13);
		this.label1.TabIndex = 7;
		this.label1.Text = "GDB debugger executable:";
		// 
		// gdbPathEdit
		// 
		this.gdbPathEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.gdbPathEdit.Mode = RemoteFileDialog.DialogMode.Open;
		this.gdbPathEdit.BrowseEnabled = true;
		this.gdbPathEdit.Filter = "";
		this.gdbPathEdit.InitialPath = "";
		this.gdbPathEdit.Location = new System.Drawing.Point(180, 35);
		this.gdbPathEdit.MinimumSize = new System.Drawing.Size(150, 20);
		this.gdbPathEdit.ControlName = "fsGDB";
		this.gdbPathEdit.ShowRemote = null;
		this.gdbPathEdit.Size = new System.Drawing.Size(374, 24);
		this.gdbPathEdit.TabIndex = 8;
		// 
		// label2
		// 
		this.label2.AutoSize = true;
		this.label2.Location = new System.Drawing.Point(12, 70);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(162, 13);
		this.label2.TabIndex = 7;
		this.label2.Text = "Additional environment variables:";
		// 
		// env
		// 
		this.env.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.env.ListType = ListEditorControl.EditorKind.VariableList;
		this.env.Location = new System.Drawing.Point(180, 65);
		this.env.MinimumSize = new System.Drawing.Size(150, 20);
		this.env.ControlName = "eeGDBEnv";
		this.env.Separator = "|";
		this.env.Size = new System.Drawing.Size(374, 24);
		this.env.TabIndex = 9;
		this.env.ContentControl = new string[0];
		// 
		// remote
		// 
		this.remote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.remote.Location = new System.Drawing.Point(180, 5);
		this.remote.MinimumSize = new System.Drawing.Size(150, 20);
		this.remote.AutomationId = "remoteHostEditControl1";
		this.remote.Mode = VisualGDB.Common_GUI.WPF.RemoteHostSelector.RemoteHostSelectorMode.NormalWithLocalHost;
		this.remote.Size = new System.Drawing.Size(374, 24);
		this.remote.TabIndex = 12;
		this.remote.SettingsChanged += new System.EventHandler(this.OnRemoteHostChanged);
		// 
		// label3
		// 
		this.label3.AutoSize = true;
		this.label3.Location = new System.Drawing.Point(12, 10);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(133, 13);
		this.label3.TabIndex = 11;
		this.label3.Text = "Computer containing GDB:";
		// 
		// RemoteHostExecutableForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.ClientSize = new System.Drawing.Size(557, 128);
		this.Controls.Add(this.remote);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.env);
		this.Controls.Add(this.gdbPathEdit);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.label1);
		this.MinimumSize = new System.Drawing.Size(16, 166);
		this.Name = "GDBExeSelectForm";
		this.Text = "Select GDB executable";
		this.Controls.SetChildIndex(this.label1, 0);
		this.Controls.SetChildIndex(this.label2, 0);
		this.Controls.SetChildIndex(this.gdbPathEdit, 0);
		this.Controls.SetChildIndex(this.env, 0);
		this.Controls.SetChildIndex(this.label3, 0);
		this.Controls.SetChildIndex(this.remote, 0);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
