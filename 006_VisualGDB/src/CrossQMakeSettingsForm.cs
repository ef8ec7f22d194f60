/*
 * Edits the Qt settings for a cross-compiled build as a QtConfigurationSettings object. There are
 * two modes: an automatic mode with a Qt version, a remote mkspecs directory and an optional local
 * Qt binary directory, and a manual mode with local qmake and specs paths. The Configuration
 * setter loads a settings object into the controls, and the getter builds a new one back from
 * them. Changing the Qt version refills the mkspecs box with a default looked up through the
 * target controller. The radio buttons enable only the chosen mode's panel, and OnAccept checks
 * the paths and keeps the dialog open when a check fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDBExtensibility;
#pragma warning disable 1591

internal class CrossQMakeSettingsForm : BaseForm
{
    /// <summary>
    /// Target connection used for the remote mkspecs check in OnAccept and for default mkspecs
    /// lookups; the constructor accepts null for it.
    /// </summary>
    private TargetController _Controller;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblCommand;
    private PathTextBox fsManualQmake;
    private FolderSelector fsMkspecsDir;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label3;
    private FolderSelector fsManualSpecs;
    private System.Windows.Forms.Label lblMkspecs;

	public QtConfigurationSettings Configuration 
	{
		get 
		{
			// Manual mode takes precedence: only the qmake command and specs path are returned,
			// with the version left as Manual.
			if (rbManual.Checked)
				return new QtConfigurationSettings { QtVersion = QtConfigurationSettings.QtVersionType.Manual, CustomQMakeCommand = fsManualQmake.Text, QMakeSpec = fsManualSpecs.Text };

			// Starts as Manual so an unselected combo (index -1) keeps that value; the switch
			// below changes it to Qt4 or Qt5 for indexes 0 and 1.
			QtConfigurationSettings result = new QtConfigurationSettings { QtVersion = QtConfigurationSettings.QtVersionType.Manual, QMakeSpec = fsMkspecsDir.Text };
			switch (cbQtVersion.SelectedIndex)
			{
				case 0:
					result.QtVersion = QtConfigurationSettings.QtVersionType.Qt4;
					break;
				case 1:
					result.QtVersion = QtConfigurationSettings.QtVersionType.Qt5;
					break;
			}

			// The binary directory is stored only when reuse is chosen; otherwise it stays empty,
			// which the setter reads back as the download option.
			if (rbReuseBinaries.Checked)
				result.WindowsQtBinaryDir = fsQtBinaryDir.Text;

			return result;
		}
		set 
		{
			if (value == null)
				value = new QtConfigurationSettings();

            // A non-empty custom qmake command is what marks saved settings as manual mode.
            if (!string.IsNullOrEmpty(value.CustomQMakeCommand))
            {
                rbManual.Checked = true;
                fsManualQmake.Text = value.CustomQMakeCommand;
                fsManualSpecs.Text = value.QMakeSpec;
            }
			else
			{
                rbAutomatic.Checked = true;
				// When SelectedIndex changes it fires updateDefaultSpec, which overwrites the
				// mkspecs box with that version's default; versions other than Qt4 and Qt5 leave
				// the selection as it was.
				switch (value.QtVersion)
				{
					case QtConfigurationSettings.QtVersionType.Qt4:
						cbQtVersion.SelectedIndex = 0;
						break;
					case QtConfigurationSettings.QtVersionType.Qt5:
						cbQtVersion.SelectedIndex = 1;
						break;
				}

                if (string.IsNullOrEmpty(value.WindowsQtBinaryDir))
                {
                    rbDownloadBinaries.Checked = true;
                }
                else
                {
                    rbReuseBinaries.Checked = true;
                    fsQtBinaryDir.Text = value.WindowsQtBinaryDir;
                }
			}
		}
	}

	public CrossQMakeSettingsForm(TargetController controller)
	{
		this.InitializeComponent();
        // Must be assigned before SelectedIndex is set below, because that change fires
        // updateDefaultSpec, which reads _Controller.
        _Controller = controller;
        refreshEnabledState(null, null);
		this.fsMkspecsDir.RemoteHost = (controller == null) ? null : controller.RemoteSettings;
		this.cbQtVersion.SelectedIndex = 0;
	}

    private void refreshEnabledState(object sender, EventArgs e)
    {
        pnlManual.Enabled = rbManual.Checked;
        pnlAutomatic.Enabled = rbAutomatic.Checked;
    }

    /// <summary>
    /// Major version passed to the mkspecs lookup: index 0 gives 4, index 1 gives 5, and anything
    /// else, including -1, falls back to 4.
    /// </summary>
    int _PlatformType
    {
        get
        {
            switch (cbQtVersion.SelectedIndex)
            {
                case 0:
                    return 4;
                case 1:
                    return 5;
                default:
                    return 4;
            }
        }
    }

    private void rbReuseBinaries_CheckedChanged(object sender, EventArgs e)
    {
        lblQtBinaryDir.Enabled = fsQtBinaryDir.Enabled = rbReuseBinaries.Checked;
    }

    protected override void OnAccept(object sender, EventArgs e)
	{
        base.OnAccept(sender, e);

        // Each failed check throws; the catch shows the message and resets DialogResult to None so
        // the dialog stays open for correction.
        try
        {
            if (rbAutomatic.Checked)
            {
                // Checked on the remote machine with test -d; single quotes in the path are
                // escaped for the shell, so a'b is sent as 'a'\''b'.
                if (fsMkspecsDir.Text == "" || !_Controller.Succeeds("test", "-d '" + fsMkspecsDir.Text.Replace("'", "'\\''") + "'", null, null, null, -1, CommandFlags.None))
                    throw new Exception("The selected mkspecs directory does not exist on the remote machine");

                if (rbReuseBinaries.Checked)
                {
                    // Unlike the mkspecs path, the binary directory is checked on the local file
                    // system and must contain qmake.exe.
                    if (fsQtBinaryDir.Text == "" || !Directory.Exists(fsQtBinaryDir.Text))
                        throw new Exception("QT binary directory does not exist");

                    if (!File.Exists(fsQtBinaryDir.Text + "\\qmake.exe"))
                        throw new Exception("Cannot find qmake.exe in " + fsQtBinaryDir.Text);
                }
            }
            else
            {
                // Manual mode paths are all checked locally, and the specs directory must also
                // contain qmake.conf.
                if (fsManualQmake.Text == "" || !File.Exists(fsManualQmake.Text))
                    throw new Exception("Please specify the qmake executable configured for your cross-toolchain");

                if (fsManualSpecs.Text == "" || !Directory.Exists(fsManualSpecs.Text))
                    throw new Exception("Please specify the mkspecs directory for your cross-toolchain");

                if (!File.Exists(fsManualSpecs.Text + "\\qmake.conf"))
                    throw new Exception("Cannot find qmake.conf in " + fsManualSpecs.Text);
            }
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
            DialogResult = DialogResult.None;
        }
    }

    private void updateDefaultSpec(object sender, EventArgs e)
    {
        // Runs on every Qt version change, discarding any mkspecs path entered before.
        fsMkspecsDir.Text = ProjectFileContext.MkspecsLocator.GetDefaultMkspecsDirectory(_Controller, _PlatformType);
        rbDownloadBinaries.Enabled = true;
    }

    private void manualQmake_FilterQtExecutable(object sender, ref string value)
    {
        // Empty input and paths naming an existing file pass through unchanged; a directory
        // holding qmake.exe becomes that file's path, e.g. C:\Qt\bin becomes C:\Qt\bin\qmake.exe.
        // Exceptions from malformed paths are swallowed, leaving the value as typed.
        try
        {
            if (value == null || value == "")
                return;
            if (File.Exists(value))
                return;

            if (File.Exists(Path.Combine(value, "qmake.exe")))
                value = Path.Combine(value, "qmake.exe");
        }
        catch
        {

        }
    }

    private void fsSelectFolder(object sender, ref string value)
    {
        try
        {
            // Choosing a file such as qmake.exe reduces the value to its containing folder, which
            // is the directory OnAccept expects.
            if (File.Exists(value))
                value = Path.GetDirectoryName(value);
        }
        catch
        {

        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();

        base.Dispose(disposing);
    }

	#region Windows Form Designer generated code

    /// <summary>
    /// Besides layout, this wires the mode radios to refreshEnabledState, the version combo to
    /// updateDefaultSpec and the reuse radio to rbReuseBinaries_CheckedChanged. The minimum and
    /// maximum heights are both 316 + 38, so the form resizes only horizontally.
    /// </summary>
    private void InitializeComponent()
    {
        this.fsManualQmake = new PathTextBox();
        this.lblCommand = new System.Windows.Forms.Label();
        this.rbManual = new System.Windows.Forms.RadioButton();
        this.rbAutomatic = new System.Windows.Forms.RadioButton();
        this.pnlManual = new System.Windows.Forms.Panel();
        this.label3 = new System.Windows.Forms.Label();
        this.label1 = new System.Windows.Forms.Label();
        this.fsManualSpecs = new FolderSelector();
        this.pnlAutomatic = new System.Windows.Forms.Panel();
        this.rbDownloadBinaries = new System.Windows.Forms.RadioButton();
        this.rbReuseBinaries = new System.Windows.Forms.RadioButton();
        this.lblQtVersion = new System.Windows.Forms.Label();
        this.cbQtVersion = new System.Windows.Forms.ComboBox();
        this.lblQtBinaryDir = new System.Windows.Forms.Label();
        this.lblMkspecs = new System.Windows.Forms.Label();
        this.fsQtBinaryDir = new PathTextBox();
        this.fsMkspecsDir = new FolderSelector();
        this.pnlManual.SuspendLayout();
        this.pnlAutomatic.SuspendLayout();
        this.SuspendLayout();
        // 
        // fsManualQmake
        // 
        this.fsManualQmake.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.fsManualQmake.Filter = "QMake executable|qmake.exe|All executables|*.exe|All files|*.*";
        this.fsManualQmake.Location = new System.Drawing.Point(134, 0);
        this.fsManualQmake.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsManualQmake.ControlName = "fsManualQmake";
        this.fsManualQmake.RemoteHost = null;
        this.fsManualQmake.Size = new System.Drawing.Size(358, 23);
        this.fsManualQmake.TabIndex = 1;
        // 
        // lblCommand
        // 
        this.lblCommand.AutoSize = true;
        this.lblCommand.Location = new System.Drawing.Point(3, 4);
        this.lblCommand.Name = "lblCommand";
        this.lblCommand.Size = new System.Drawing.Size(75, 13);
        this.lblCommand.TabIndex = 0;
        this.lblCommand.Text = "Qmake binary:";
        // 
        // rbManual
        // 
        this.rbManual.AutoSize = true;
        this.rbManual.Location = new System.Drawing.Point(12, 174);
        this.rbManual.Name = "rbManual";
        this.rbManual.Size = new System.Drawing.Size(285, 17);
        this.rbManual.TabIndex = 1;
        this.rbManual.Text = "Use previously configured Qt tools for cross-compilation";
        this.rbManual.UseVisualStyleBackColor = true;
        this.rbManual.CheckedChanged += new System.EventHandler(this.refreshEnabledState);
        // 
        // rbAutomatic
        // 
        this.rbAutomatic.AutoSize = true;
        this.rbAutomatic.Checked = true;
        this.rbAutomatic.Location = new System.Drawing.Point(12, 12);
        this.rbAutomatic.Name = "rbAutomatic";
        this.rbAutomatic.Size = new System.Drawing.Size(208, 17);
        this.rbAutomatic.TabIndex = 3;
        this.rbAutomatic.TabStop = true;
        this.rbAutomatic.Text = "Configure Qt tools for cross-compilation";
        this.rbAutomatic.UseVisualStyleBackColor = true;
        this.rbAutomatic.CheckedChanged += new System.EventHandler(this.refreshEnabledState);
        // 
        // pnlManual
        // 
        this.pnlManual.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.pnlManual.Controls.Add(this.label3);
        this.pnlManual.Controls.Add(this.label1);
        this.pnlManual.Controls.Add(this.fsManualQmake);
        this.pnlManual.Controls.Add(this.lblCommand);
        this.pnlManual.Controls.Add(this.fsManualSpecs);
        this.pnlManual.Enabled = false;
        this.pnlManual.Location = new System.Drawing.Point(30, 197);
        this.pnlManual.Name = "pnlManual";
        this.pnlManual.Size = new System.Drawing.Size(492, 79);
        this.pnlManual.TabIndex = 2;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label3.Location = new System.Drawing.Point(131, 55);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(302, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "Please ensure the specs match your cross-toolchain";
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(3, 33);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(110, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Cross-specs directory:";
        // 
        // fsManualSpecs
        // 
        this.fsManualSpecs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.fsManualSpecs.Location = new System.Drawing.Point(134, 29);
        this.fsManualSpecs.MinimumSize = new System.Drawing.Size(50, 20);
        this.fsManualSpecs.ControlName = "fsManualSpecs";
        ((FileSelectorBase)this.fsManualSpecs).Project = null;
        this.fsManualSpecs.Size = new System.Drawing.Size(358, 23);
        this.fsManualSpecs.TabIndex = 2;
        // 
        // pnlAutomatic
        // 
        this.pnlAutomatic.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.pnlAutomatic.Controls.Add(this.rbReuseBinaries);
        this.pnlAutomatic.Controls.Add(this.rbDownloadBinaries);
        this.pnlAutomatic.Controls.Add(this.lblQtVersion);
        this.pnlAutomatic.Controls.Add(this.cbQtVersion);
        this.pnlAutomatic.Controls.Add(this.lblQtBinaryDir);
        this.pnlAutomatic.Controls.Add(this.lblMkspecs);
        this.pnlAutomatic.Controls.Add(this.fsQtBinaryDir);
        this.pnlAutomatic.Controls.Add(this.fsMkspecsDir);
        this.pnlAutomatic.Location = new System.Drawing.Point(30, 35);
        this.pnlAutomatic.Name = "pnlAutomatic";
        this.pnlAutomatic.Size = new System.Drawing.Size(492, 133);
        this.pnlAutomatic.TabIndex = 4;
        // 
        // rbDownloadBinaries
        // 
        this.rbDownloadBinaries.AutoSize = true;
        this.rbDownloadBinaries.Checked = true;
        this.rbDownloadBinaries.Location = new System.Drawing.Point(6, 56);
        this.rbDownloadBinaries.Name = "rbDownloadBinaries";
        this.rbDownloadBinaries.Size = new System.Drawing.Size(368, 17);
        this.rbDownloadBinaries.TabIndex = 5;
        this.rbDownloadBinaries.TabStop = true;
        this.rbDownloadBinaries.Text = "Automatically download open source licensed qmake.exe and other tools";
        this.rbDownloadBinaries.UseVisualStyleBackColor = true;
        // 
        // rbReuseBinaries
        // 
        this.rbReuseBinaries.AutoSize = true;
        this.rbReuseBinaries.Location = new System.Drawing.Point(6, 79);
        this.rbReuseBinaries.Name = "rbReuseBinaries";
        this.rbReuseBinaries.Size = new System.Drawing.Size(297, 17);
        this.rbReuseBinaries.TabIndex = 5;
        this.rbReuseBinaries.Text = "Use qmake.exe and other tools from a MinGW build of Qt:";
        this.rbReuseBinaries.UseVisualStyleBackColor = true;
        this.rbReuseBinaries.CheckedChanged += new System.EventHandler(this.rbReuseBinaries_CheckedChanged);
        // 
        // cbQtVersion
        // 
        this.cbQtVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.cbQtVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbQtVersion.FormattingEnabled = true;
        this.cbQtVersion.Items.AddRange(new object[] {
            "4.x",
            "5.x"});
        this.cbQtVersion.Location = new System.Drawing.Point(134, 0);
        this.cbQtVersion.Name = "cbQtVersion";
        this.cbQtVersion.Size = new System.Drawing.Size(355, 21);
        this.cbQtVersion.TabIndex = 4;
        this.cbQtVersion.SelectedIndexChanged += new System.EventHandler(this.updateDefaultSpec);
        // 
        // lblQtBinaryDir
        // 
        this.lblQtBinaryDir.AutoSize = true;
        this.lblQtBinaryDir.Enabled = false;
        this.lblQtBinaryDir.Location = new System.Drawing.Point(29, 103);
        this.lblQtBinaryDir.Name = "label2";
        this.lblQtBinaryDir.Size = new System.Drawing.Size(82, 13);
        this.lblQtBinaryDir.TabIndex = 0;
        this.lblQtBinaryDir.Text = "Binary directory:";
        // 
        // lblMkspecs
        // 
        this.lblMkspecs.AutoSize = true;
        this.lblMkspecs.Location = new System.Drawing.Point(3, 31);
        this.lblMkspecs.Name = "lblMkspecs";
        this.lblMkspecs.Size = new System.Drawing.Size(96, 13);
        this.lblMkspecs.TabIndex = 0;
        this.lblMkspecs.Text = "Mkspecs directory:";
        // 
        // fsQtBinaryDir
        // 
        this.fsQtBinaryDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.fsQtBinaryDir.Enabled = false;
        this.fsQtBinaryDir.Filter = "QMake executable|qmake.exe|All executables|*.exe|All files|*.*";
        this.fsQtBinaryDir.Location = new System.Drawing.Point(132, 99);
        this.fsQtBinaryDir.MinimumSize = new System.Drawing.Size(50, 20);
        this.fsQtBinaryDir.ControlName = "fsQtBinaryDir";
        this.fsQtBinaryDir.RemoteHost = null;
        this.fsQtBinaryDir.Size = new System.Drawing.Size(358, 23);
        this.fsQtBinaryDir.TabIndex = 2;
        this.fsQtBinaryDir.PathExpanding += new PathTextBox.PathChangedHandler(this.manualQmake_FilterQtExecutable);
        this.fsQtBinaryDir.FixSelectedPath += new PathTextBox.PathChangedHandler(this.fsSelectFolder);
        // 
        // fsMkspecsDir
        // 
        this.fsMkspecsDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.fsMkspecsDir.Location = new System.Drawing.Point(134, 27);
        this.fsMkspecsDir.MinimumSize = new System.Drawing.Size(50, 20);
        this.fsMkspecsDir.ControlName = "fsMkspecsDir";
        ((FileSelectorBase)this.fsMkspecsDir).Project = null;
        this.fsMkspecsDir.Size = new System.Drawing.Size(358, 23);
        this.fsMkspecsDir.TabIndex = 1;
        // 
        // lblQtVersion
        // 
        this.lblQtVersion.AutoSize = true;
        this.lblQtVersion.Location = new System.Drawing.Point(3, 3);
        this.lblQtVersion.Name = "lblQtVersion";
        this.lblQtVersion.Size = new System.Drawing.Size(58, 13);
        this.lblQtVersion.TabIndex = 3;
        this.lblQtVersion.Text = "Qt version:";
        // 
        // CrossQMakeSettingsForm
        // 
        this.ClientSize = new System.Drawing.Size(534, 316);
        this.Controls.Add(this.pnlAutomatic);
        this.Controls.Add(this.pnlManual);
        this.Controls.Add(this.rbAutomatic);
        this.Controls.Add(this.rbManual);
        this.MaximumSize = new System.Drawing.Size(2000, 316 + 38);
        this.MinimumSize = new System.Drawing.Size(500, 316 + 38);
        this.Name = "ExternallyBuiltCrossQMakeProjectSettingsForm";
        this.Text = "Configure Qt Settings";
        this.Controls.SetChildIndex(this.rbManual, 0);
        this.Controls.SetChildIndex(this.rbAutomatic, 0);
        this.Controls.SetChildIndex(this.pnlManual, 0);
        this.Controls.SetChildIndex(this.pnlAutomatic, 0);
        this.pnlManual.ResumeLayout(false);
        this.pnlManual.PerformLayout();
        this.pnlAutomatic.ResumeLayout(false);
        this.pnlAutomatic.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    #endregion

	private System.Windows.Forms.RadioButton rbManual;
	private System.Windows.Forms.RadioButton rbAutomatic;
	private System.Windows.Forms.Panel pnlManual;
	private System.Windows.Forms.Panel pnlAutomatic;
    private System.Windows.Forms.ComboBox cbQtVersion;
    private System.Windows.Forms.Label lblQtBinaryDir;
    private PathTextBox fsQtBinaryDir;
    private System.Windows.Forms.RadioButton rbDownloadBinaries;
    private System.Windows.Forms.RadioButton rbReuseBinaries;
    private System.Windows.Forms.Label lblQtVersion;
}
