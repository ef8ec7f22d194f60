/*
 * Asks for an executable path and its command-line arguments, and the path box is given the remote
 * host settings passed in. The path box raises two hooks that this form serves through the
 * VariableManager. A picked path is rewritten into macro-relative form, and a path being expanded
 * has its macros resolved. Both hooks leave the text unchanged when there is no site or when the
 * call returns empty. Executable and Arguments read and write the boxes directly, so callers set
 * them before showing the dialog and read them afterwards.
 */
using System.ComponentModel;
using System.Windows.Forms;

public class ProjectPathDialog : BaseForm
{
	private VariableManager site;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Label lblDesc;
	private System.Windows.Forms.Label lblExe;
	private PathTextBox miGDB;
	private System.Windows.Forms.Label gdbArgsEdit;
	private System.Windows.Forms.TextBox gdbArgsList;
	private System.Windows.Forms.Label infoText;

	[DefaultValue("")]
	public string Executable
	{
		get
		{
			return miGDB.Text;
		}
		set
		{
			miGDB.Text = value;
			// Browsing starts from the path just assigned.
			miGDB.InitialPath = value;
		}
	}

	[DefaultValue("")]
	public string Arguments
	{
		get
		{
			return gdbArgsList.Text;
		}
		set
		{
			gdbArgsList.Text = value;
		}
	}

	/// <summary>
	/// alreadySelectedItem only seeds where browsing starts. It does not fill the path box; the
	/// Executable property does that.
	/// </summary>
	public ProjectPathDialog(ZalmeZa.Commands.RemoteHostSettings project, bool enableRemoteSetting, VariableManager site, string alreadySelectedItem)
	{
		InitializeComponent();
		ControlLayout.ApplyProductName(new Control[] { this.infoText });
		// An empty preselection keeps the default initial path.
		if(!string.IsNullOrEmpty(alreadySelectedItem))
			miGDB.InitialPath = alreadySelectedItem;
		miGDB.RemoteHost = project;
		this.site = site;
		// The argument label and box are editable only when enableRemoteSetting is true.
		gdbArgsEdit.Enabled = gdbArgsList.Enabled = enableRemoteSetting;
	}

	/// <summary>
	/// Rewrites a selected path in macro-relative form. The path is left unchanged without a site
	/// or when the result is empty.
	/// </summary>
	void ExpandExecutable(object sender, ref string arg)
	{
		if (site == null)
			return;
		string relative = site.RelativizeToVisualGDBMacros(arg);

		if (!string.IsNullOrEmpty(relative))
			arg = relative;
	}

	/// <summary>
	/// Resolves macros before the path box expands a path. The text is kept when resolution yields
	/// nothing.
	/// </summary>
	void ExpandArgument(object sender, ref string arg)
	{
		if (site == null)
			return;
		// Macros are resolved with an empty array of extra arguments.
		string unescaped = site.ResolveVisualGDBMacros(arg, new string[0]);
		if (!string.IsNullOrEmpty(unescaped))
			arg = unescaped;
	}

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
		this.lblDesc = new System.Windows.Forms.Label();
		this.lblExe = new System.Windows.Forms.Label();
		this.miGDB = new PathTextBox();
		this.gdbArgsEdit = new System.Windows.Forms.Label();
		this.gdbArgsList = new System.Windows.Forms.TextBox();
		this.infoText = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// lblDesc
		// 
		this.lblDesc.AutoSize = true;
		this.lblDesc.Location = new System.Drawing.Point(12, 9);
		this.lblDesc.Name = "lblDesc";
		this.lblDesc.Size = new System.Drawing.Size(155, 13);
		this.lblDesc.TabIndex = 7;
		this.lblDesc.Text = "Select an executable to debug.";
		// 
		// lblExe
		// 
		this.lblExe.AutoSize = true;
		this.lblExe.Location = new System.Drawing.Point(12, 30);
		this.lblExe.Name = "lblExe";
		this.lblExe.Size = new System.Drawing.Size(63, 13);
		this.lblExe.TabIndex = 8;
		this.lblExe.Text = "Executable:";
		// 
		// miGDB
		// 
		this.miGDB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.miGDB.Location = new System.Drawing.Point(81, 25);
		this.miGDB.MinimumSize = new System.Drawing.Size(150, 20);
		this.miGDB.ControlName = "fsEXE";
		this.miGDB.Size = new System.Drawing.Size(391, 24);
		this.miGDB.TabIndex = 1;
		this.miGDB.FixSelectedPath += new PathTextBox.PathChangedHandler(this.ExpandExecutable);
		this.miGDB.PathExpanding += new PathTextBox.PathChangedHandler(this.ExpandArgument);
		// 
		// gdbArgsEdit
		// 
		this.gdbArgsEdit.AutoSize = true;
		this.gdbArgsEdit.Location = new System.Drawing.Point(12, 58);
		this.gdbArgsEdit.Name = "lblArgs";
		this.gdbArgsEdit.Size = new System.Drawing.Size(60, 13);
		this.gdbArgsEdit.TabIndex = 10;
		this.gdbArgsEdit.Text = "Arguments:";
		// 
		// gdbArgsList
		// 
		this.gdbArgsList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.gdbArgsList.Location = new System.Drawing.Point(81, 55);
		this.gdbArgsList.Name = "txtArgs";
		this.gdbArgsList.Size = new System.Drawing.Size(391, 20);
		this.gdbArgsList.TabIndex = 2;
		// 
		// infoText
		// 
		this.infoText.AutoSize = true;
		this.infoText.Location = new System.Drawing.Point(12, 85);
		this.infoText.Name = "label1";
		this.infoText.Size = new System.Drawing.Size(402, 13);
		this.infoText.TabIndex = 11;
		this.infoText.Text = "You can change these parameters later via the {ProductName} Project Properties dialog.";
		// 
		// ProjectPathDialog
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.ClientSize = new System.Drawing.Size(484, 142);
		this.Controls.Add(this.infoText);
		this.Controls.Add(this.gdbArgsList);
		this.Controls.Add(this.gdbArgsEdit);
		this.Controls.Add(this.miGDB);
		this.Controls.Add(this.lblExe);
		this.Controls.Add(this.lblDesc);
		this.MaximumSize = new System.Drawing.Size(2000, 180);
		this.MinimumSize = new System.Drawing.Size(300, 180);
		this.Name = "SelectEXEForm";
		this.Text = "Main executable selection";
		this.Controls.SetChildIndex(this.lblDesc, 0);
		this.Controls.SetChildIndex(this.lblExe, 0);
		this.Controls.SetChildIndex(this.miGDB, 0);
		this.Controls.SetChildIndex(this.gdbArgsEdit, 0);
		this.Controls.SetChildIndex(this.gdbArgsList, 0);
		this.Controls.SetChildIndex(this.infoText, 0);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
