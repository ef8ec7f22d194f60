/*
 * Collects the build and clean command lines, a default computer (local or remote) for them, and
 * GDB launch settings for a wizard. The radio buttons and the remote host control push the chosen
 * host into both command editors, but only into editors that hold no command text yet. The GDB
 * button opens a modal window seeded with the current main binary and launch parameters, and keeps
 * its results only when the dialog is accepted. Other wizard code reads the results through the
 * public getters, and the page itself reports no input error.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using ZalmeZa.Commands;

using ZalmeZa;

internal class CustomCommandsPage : WizardPage
{
	/// <summary>
	/// Starts null and is only set when the GDB launch dialog is accepted.
	/// </summary>
	private string _MainBinary;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.RadioButton rbRemoteComputer;
	private System.Windows.Forms.RadioButton rbLocalComputer;
	private RemoteHostEditControl remoteHost;
	private System.Windows.Forms.Label lblDefaultComputer;
	private System.Windows.Forms.Label lblGdbCommand;
	private System.Windows.Forms.CheckBox cbAdvanced;
	private CommandLineEditor ccBuild;
	private System.Windows.Forms.Label lblBuild;
	private System.Windows.Forms.GroupBox gbBuild;
	private System.Windows.Forms.GroupBox gbClean;
	private CommandLineEditor ccClean;
	private System.Windows.Forms.Label lblClean;
	private System.Windows.Forms.GroupBox gbDebug;
	private System.Windows.Forms.Button btnGDB;
	public bool AdvancedSettingsEnabled
	{
		get { return cbAdvanced.Checked; }
	}

	public CommandLineAction BuildCommand
	{
		get { return ccBuild.Command; }
	}
	public CommandLineAction CleanCommand
	{
		get { return ccClean.Command; }
	}

	public RemoteHostSettings SelectedRemoteHost
	{
		// A null result stands for the local computer, since it is returned whenever the local
		// radio button is checked.
		get { if (rbRemoteComputer.Checked) return remoteHost.Settings; else return null; }
	}

	public RemoteHostSettings DefaultRemoteHost
	{
		set
		{
			ApplyRemoteHost(ccBuild, value);
			ApplyRemoteHost(ccClean, value);
		}
	}

	public string MainBinaryPath
	{
		get { return _MainBinary; }
	}

	public VisualGDBProjectHelpers.GDBLaunchParameters GdbParameters
	{
		get { return _LaunchParameters; }
	}

	/// <summary>
	/// Holds a GDBLaunchParametersCustom instance until an accepted GDB dialog replaces it.
	/// </summary>
	VisualGDBProjectHelpers.GDBLaunchParameters _LaunchParameters = new VisualGDBProjectHelpers.GDBLaunchParametersCustom();

	public CustomCommandsPage()
	{
		InitializeComponent();
		Text = "Custom commands";
	}

	/// <summary>
	/// A fresh CommandLineAction carrying only hostInfo replaces the editor's command when the
	/// command is null or its text is empty. A command the user has already typed keeps its own
	/// host.
	/// </summary>
	protected void ApplyRemoteHost(CommandLineEditor editor, RemoteHostSettings hostInfo)
	{
		CommandLineAction action = editor.Command;
		if (action == null || string.IsNullOrEmpty(action.Command))
		{
			action = new CommandLineAction { RemoteHost = hostInfo };
			editor.Command = action;
		}
	}

	/// <summary>
	/// Both radio buttons are wired to this handler, so either one changing re-enables the host
	/// control and re-applies the host.
	/// </summary>
	private void rbRemoteComputer_CheckedChanged(object sender, EventArgs e)
	{
		remoteHost.Enabled = rbRemoteComputer.Checked;
		this.DefaultRemoteHost = SelectedRemoteHost;
	}

	private void remoteHost_SettingsChanged(object sender, EventArgs e)
	{
		this.DefaultRemoteHost = SelectedRemoteHost;
	}

	/// <summary>
	/// Returns null, so the page never blocks the wizard.
	/// </summary>
	public override string CheckInputsAndReturnErrorIfAny()
	{
		return null;
	}

	private void cbAdvanced_CheckedChanged(object sender, EventArgs e)
	{
		ShowHideAdvancedSettings();
	}

	private void btnGDB_Click(object sender, EventArgs e)
	{
		var wnd = new VisualGDB.WPF.Wizards.Custom.GDBCommandEditWindow(SelectedRemoteHost);
		var c = wnd.Controller;
		c.MainBinary = _MainBinary;
		c.Parameters = _LaunchParameters;
		// A false or null dialog result leaves the earlier binary and parameters untouched.
		if (HostHelpers.ShowWindowDialog(wnd).GetValueOrDefault())
		{
			_LaunchParameters = c.Parameters;
			_MainBinary = c.MainBinary;
		}
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.rbRemoteComputer = new System.Windows.Forms.RadioButton();
		this.rbLocalComputer = new System.Windows.Forms.RadioButton();
		this.lblDefaultComputer = new System.Windows.Forms.Label();
		this.lblGdbCommand = new System.Windows.Forms.Label();
		this.remoteHost = new RemoteHostEditControl();
		this.cbAdvanced = new System.Windows.Forms.CheckBox();
		this.ccBuild = new CommandLineEditor();
		this.lblBuild = new System.Windows.Forms.Label();
		this.gbBuild = new System.Windows.Forms.GroupBox();
		this.gbClean = new System.Windows.Forms.GroupBox();
		this.ccClean = new CommandLineEditor();
		this.lblClean = new System.Windows.Forms.Label();
		this.gbDebug = new System.Windows.Forms.GroupBox();
		this.btnGDB = new System.Windows.Forms.Button();
		this.gbBuild.SuspendLayout();
		this.gbClean.SuspendLayout();
		this.gbDebug.SuspendLayout();
		this.SuspendLayout();
		// 
		// rbRemoteComputer
		// 
		this.rbRemoteComputer.AutoSize = true;
		this.rbRemoteComputer.Location = new System.Drawing.Point(6, 55);
		this.rbRemoteComputer.Name = "radioButton2";
		this.rbRemoteComputer.Size = new System.Drawing.Size(126, 17);
		this.rbRemoteComputer.TabIndex = 2;
		this.rbRemoteComputer.TabStop = true;
		this.rbRemoteComputer.Text = "Use remote computer";
		this.rbRemoteComputer.UseVisualStyleBackColor = true;
		this.rbRemoteComputer.CheckedChanged += new System.EventHandler(this.rbRemoteComputer_CheckedChanged);
		// 
		// rbLocalComputer
		// 
		this.rbLocalComputer.AutoSize = true;
		this.rbLocalComputer.Checked = true;
		this.rbLocalComputer.Location = new System.Drawing.Point(6, 33);
		this.rbLocalComputer.Name = "radioButton1";
		this.rbLocalComputer.Size = new System.Drawing.Size(116, 17);
		this.rbLocalComputer.TabIndex = 1;
		this.rbLocalComputer.TabStop = true;
		this.rbLocalComputer.Text = "Use local computer";
		this.rbLocalComputer.UseVisualStyleBackColor = true;
		this.rbLocalComputer.CheckedChanged += new System.EventHandler(this.rbRemoteComputer_CheckedChanged);
		// 
		// lblDefaultComputer
		// 
		this.lblDefaultComputer.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.lblDefaultComputer.Location = new System.Drawing.Point(6, 3);
		this.lblDefaultComputer.Name = "label6";
		this.lblDefaultComputer.Size = new System.Drawing.Size(412, 27);
		this.lblDefaultComputer.TabIndex = 0;
		this.lblDefaultComputer.Text = "Please select the default computer for all custom commands (can later be changed" +
			" for each command individually):";
		// 
		// lblGdbCommand
		// 
		this.lblGdbCommand.AutoSize = true;
		this.lblGdbCommand.Location = new System.Drawing.Point(6, 25);
		this.lblGdbCommand.Name = "label1";
		this.lblGdbCommand.Size = new System.Drawing.Size(118, 13);
		this.lblGdbCommand.TabIndex = 0;
		this.lblGdbCommand.Text = "Command to start GDB:";
		// 
		// remoteHost
		// 
		this.remoteHost.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.remoteHost.Enabled = false;
		this.remoteHost.Location = new System.Drawing.Point(138, 52);
		this.remoteHost.MinimumSize = new System.Drawing.Size(150, 20);
		this.remoteHost.Mode = VisualGDB.Common_GUI.WPF.RemoteHostSelector.RemoteHostSelectorMode.NormalWithLocalHost;
		this.remoteHost.AutomationId = "remoteHostEditControl1";
		this.remoteHost.Size = new System.Drawing.Size(280, 24);
		this.remoteHost.TabIndex = 3;
		this.remoteHost.SettingsChanged += new System.EventHandler(this.remoteHost_SettingsChanged);
		// 
		// cbAdvanced
		// 
		this.cbAdvanced.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
		this.cbAdvanced.AutoSize = true;
		this.cbAdvanced.Location = new System.Drawing.Point(9, 427);
		this.cbAdvanced.Name = "cbAdvanced";
		this.cbAdvanced.Size = new System.Drawing.Size(245, 17);
		this.cbAdvanced.TabIndex = 9;
		this.cbAdvanced.Text = "I would like to setup advanced project settings";
		this.cbAdvanced.UseVisualStyleBackColor = true;
		this.cbAdvanced.CheckedChanged += new System.EventHandler(this.cbAdvanced_CheckedChanged);
		// 
		// ccBuild
		// 
		this.ccBuild.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.ccBuild.HideMainCheckbox = false;
		this.ccBuild.Location = new System.Drawing.Point(153, 17);
		this.ccBuild.MinimumSize = new System.Drawing.Size(150, 20);
		this.ccBuild.Name = "ccBuild";
		this.ccBuild.ReadOnly = false;
		this.ccBuild.Size = new System.Drawing.Size(253, 24);
		this.ccBuild.TabIndex = 19;
		// 
		// lblBuild
		// 
		this.lblBuild.AutoSize = true;
		this.lblBuild.Location = new System.Drawing.Point(6, 23);
		this.lblBuild.Name = "lblBuild";
		this.lblBuild.Size = new System.Drawing.Size(82, 13);
		this.lblBuild.TabIndex = 18;
		this.lblBuild.Text = "Build command:";
		this.lblBuild.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		// 
		// gbBuild
		// 
		this.gbBuild.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.gbBuild.Controls.Add(this.ccBuild);
		this.gbBuild.Controls.Add(this.lblBuild);
		this.gbBuild.Location = new System.Drawing.Point(6, 82);
		this.gbBuild.Name = "gbBuild";
		this.gbBuild.Size = new System.Drawing.Size(412, 57);
		this.gbBuild.TabIndex = 22;
		this.gbBuild.TabStop = false;
		this.gbBuild.Text = "Build";
		// 
		// gbClean
		// 
		this.gbClean.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.gbClean.Controls.Add(this.ccClean);
		this.gbClean.Controls.Add(this.lblClean);
		this.gbClean.Location = new System.Drawing.Point(9, 145);
		this.gbClean.Name = "gbClean";
		this.gbClean.Size = new System.Drawing.Size(412, 57);
		this.gbClean.TabIndex = 23;
		this.gbClean.TabStop = false;
		this.gbClean.Text = "Clean";
		// 
		// ccClean
		// 
		this.ccClean.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.ccClean.HideMainCheckbox = false;
		this.ccClean.Location = new System.Drawing.Point(153, 19);
		this.ccClean.MinimumSize = new System.Drawing.Size(150, 20);
		this.ccClean.Name = "ccClean";
		this.ccClean.ReadOnly = false;
		this.ccClean.Size = new System.Drawing.Size(253, 24);
		this.ccClean.TabIndex = 27;
		// 
		// lblClean
		// 
		this.lblClean.AutoSize = true;
		this.lblClean.Location = new System.Drawing.Point(6, 25);
		this.lblClean.Name = "lblClean";
		this.lblClean.Size = new System.Drawing.Size(86, 13);
		this.lblClean.TabIndex = 26;
		this.lblClean.Text = "Clean command:";
		this.lblClean.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		// 
		// gbDebug
		// 
		this.gbDebug.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.gbDebug.Controls.Add(this.btnGDB);
		this.gbDebug.Controls.Add(this.lblGdbCommand);
		this.gbDebug.Location = new System.Drawing.Point(6, 208);
		this.gbDebug.Name = "gbDebug";
		this.gbDebug.Size = new System.Drawing.Size(412, 55);
		this.gbDebug.TabIndex = 24;
		this.gbDebug.TabStop = false;
		this.gbDebug.Text = "Debug";
		// 
		// btnGDB
		// 
		this.btnGDB.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
		this.btnGDB.Location = new System.Drawing.Point(153, 19);
		this.btnGDB.Name = "btnGDB";
		this.btnGDB.Size = new System.Drawing.Size(253, 23);
		this.btnGDB.TabIndex = 9;
		this.btnGDB.Text = "GDB launch settings...";
		this.btnGDB.UseVisualStyleBackColor = true;
		this.btnGDB.Click += new System.EventHandler(this.btnGDB_Click);
		// 
		// CustomConfPage
		// 
		this.Controls.Add(this.gbDebug);
		this.Controls.Add(this.gbClean);
		this.Controls.Add(this.gbBuild);
		this.Controls.Add(this.cbAdvanced);
		this.Controls.Add(this.rbRemoteComputer);
		this.Controls.Add(this.rbLocalComputer);
		this.Controls.Add(this.remoteHost);
		this.Controls.Add(this.lblDefaultComputer);
		this.MinimumSize = new System.Drawing.Size(424, 450);
		this.Name = "CustomConfPage";
		this.Size = new System.Drawing.Size(424, 450);
		this.gbBuild.ResumeLayout(false);
		this.gbBuild.PerformLayout();
		this.gbClean.ResumeLayout(false);
		this.gbClean.PerformLayout();
		this.gbDebug.ResumeLayout(false);
		this.gbDebug.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();

	}
}
