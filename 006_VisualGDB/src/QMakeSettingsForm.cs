/*
 * Edits the Qt settings for a build that runs qmake directly. The user picks Qt 4, Qt 5 or a
 * manual qmake setup, and only the manual choice shows the command, arguments and environment
 * fields. Configuration converts between these controls and a QtConfigurationSettings object,
 * while the version combo's change handler keeps field visibility in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Build.QMake;

#pragma warning disable 1591

internal class QMakeSettingsForm : BaseForm
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblQtVersion;
    private System.Windows.Forms.ComboBox cbQtVersion;
    private System.Windows.Forms.Label lblCommand;
    private PathTextBox fsCommand;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
	private ListEditorControl eeEnvironment;
	private System.Windows.Forms.TextBox txtArgs;
	private System.Windows.Forms.Label lblEnvironment;

	public QtConfigurationSettings Configuration 
	{
		get 
		{
			QtConfigurationSettings.QtVersionType verType; 

			// Index 2 and any other value, including -1 for no selection, map to Manual.
			switch (cbQtVersion.SelectedIndex)
			{
				case 0:
					verType = QtConfigurationSettings.QtVersionType.Qt4;
					break;
				case 1:
					verType = QtConfigurationSettings.QtVersionType.Qt5;
					break;
				case 2:
				default:
					verType = QtConfigurationSettings.QtVersionType.Manual;
					break;
			}

			// The command, environment and arguments are copied even for Qt4 or Qt5, where their
			// controls are hidden.
			return new QtConfigurationSettings { QtVersion = verType, CustomQMakeCommand = fsCommand.Text, CustomQMakeEnvironment = eeEnvironment.Text, CustomQMakeArgs = txtArgs.Text };
		}
		set 
		{
			// Null resets the form to Qt 4 with the plain qmake command and empty extra settings.
			if (value == null)
			{
				cbQtVersion.SelectedIndex = 0;
				fsCommand.Text = "qmake";
				eeEnvironment.Text = "";
				txtArgs.Text = "";
				return;
			}

			switch (value.QtVersion)
			{
				case QtConfigurationSettings.QtVersionType.Qt4:
					cbQtVersion.SelectedIndex = 0;
					break;
				case QtConfigurationSettings.QtVersionType.Qt5:
					cbQtVersion.SelectedIndex = 1;
					break;
				case QtConfigurationSettings.QtVersionType.Manual:
				default:
					cbQtVersion.SelectedIndex = 2;
					break;
			}

			// An empty saved command falls back to qmake.
			fsCommand.Text = string.IsNullOrEmpty(value.CustomQMakeCommand) ? "qmake" : value.CustomQMakeCommand;
			txtArgs.Text = value.CustomQMakeArgs;
			eeEnvironment.Text = value.CustomQMakeEnvironment;
		}
	}

	public QMakeSettingsForm(TargetController controller)
	{
		this.InitializeComponent();
		// Moving from -1 to 0 fires cbQtVersion_SelectedIndexChanged, which hides the manual
		// fields for the Qt 4 default.
		this.cbQtVersion.SelectedIndex = 0;
        this.fsCommand.RemoteHost = controller != null ? controller.RemoteSettings : null;
    }

    private void cbQtVersion_SelectedIndexChanged(object sender, EventArgs e)
    {
        // True for index 2 and also for -1, so with no selection the manual fields are shown.
        bool manualQMake = cbQtVersion.SelectedIndex != 0 && cbQtVersion.SelectedIndex != 1;

        lblCommand.Visible = label2.Visible = fsCommand.Visible = eeEnvironment.Visible = lblEnvironment.Visible = txtArgs.Visible = manualQMake;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();

        base.Dispose(disposing);
    }

	#region Windows Form Designer generated code

    private void InitializeComponent()
    {
        this.lblQtVersion = new System.Windows.Forms.Label();
        this.cbQtVersion = new System.Windows.Forms.ComboBox();
        this.fsCommand = new PathTextBox();
        this.lblCommand = new System.Windows.Forms.Label();
        this.label1 = new System.Windows.Forms.Label();
        this.eeEnvironment = new ListEditorControl();
        this.lblEnvironment = new System.Windows.Forms.Label();
        this.txtArgs = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // lblQtVersion
        // 
        this.lblQtVersion.AutoSize = true;
        this.lblQtVersion.Location = new System.Drawing.Point(12, 45);
        this.lblQtVersion.Name = "lblQtVersion";
        this.lblQtVersion.Size = new System.Drawing.Size(58, 13);
        this.lblQtVersion.TabIndex = 0;
        this.lblQtVersion.Text = "Qt version:";
        // 
        // cbQtVersion
        // 
        this.cbQtVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.cbQtVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbQtVersion.FormattingEnabled = true;
        this.cbQtVersion.Items.AddRange(new object[] {
            "4.x (use qmake-qt4)",
            "5.x (use qtchooser)",
            "Specify qmake location manually"});
        this.cbQtVersion.Location = new System.Drawing.Point(135, 42);
        this.cbQtVersion.Name = "cbQtVersion";
        this.cbQtVersion.Size = new System.Drawing.Size(387, 21);
        this.cbQtVersion.TabIndex = 1;
        this.cbQtVersion.SelectedIndexChanged += new System.EventHandler(this.cbQtVersion_SelectedIndexChanged);
        // 
        // fsCommand
        // 
        this.fsCommand.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.fsCommand.Location = new System.Drawing.Point(135, 69);
        this.fsCommand.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsCommand.ControlName = "fsCommand";
        this.fsCommand.RemoteHost = null;
        this.fsCommand.Size = new System.Drawing.Size(387, 23);
        this.fsCommand.TabIndex = 2;
        // 
        // lblCommand
        // 
        this.lblCommand.AutoSize = true;
        this.lblCommand.Location = new System.Drawing.Point(12, 73);
        this.lblCommand.Name = "lblCommand";
        this.lblCommand.Size = new System.Drawing.Size(75, 13);
        this.lblCommand.TabIndex = 0;
        this.lblCommand.Text = "Qmake binary:";
        // 
        // label1
        // 
        this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(512, 30);
        this.label1.TabIndex = 0;
        this.label1.Text = "Please specify the version of QT that will be used to build your project. If you" +
            " have installed QT manually, please specify the qmake location explicitly.";
        // 
        // eeEnvironment
        // 
        this.eeEnvironment.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.eeEnvironment.ListType = ListEditorControl.EditorKind.VariableList;
        this.eeEnvironment.Location = new System.Drawing.Point(135, 124);
        this.eeEnvironment.MinimumSize = new System.Drawing.Size(100, 20);
        this.eeEnvironment.ControlName = "eeEnvironment";
        this.eeEnvironment.Separator = "|";
        this.eeEnvironment.Size = new System.Drawing.Size(387, 24);
        this.eeEnvironment.TabIndex = 4;
        // 
        // lblEnvironment
        // 
        this.lblEnvironment.AutoSize = true;
        this.lblEnvironment.Location = new System.Drawing.Point(12, 129);
        this.lblEnvironment.Name = "lblEnvironment";
        this.lblEnvironment.Size = new System.Drawing.Size(117, 13);
        this.lblEnvironment.TabIndex = 0;
        this.lblEnvironment.Text = "Additional environment:";
        // 
        // txtArgs
        // 
        this.txtArgs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right));
        this.txtArgs.Location = new System.Drawing.Point(135, 98);
        this.txtArgs.Name = "txtArgs";
        this.txtArgs.Size = new System.Drawing.Size(387, 20);
        this.txtArgs.TabIndex = 3;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(12, 101);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(108, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "Additional arguments:";
        // 
        // QMakeSettingsForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.ClientSize = new System.Drawing.Size(534, 201);
        this.Controls.Add(this.txtArgs);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.lblCommand);
        this.Controls.Add(this.eeEnvironment);
        this.Controls.Add(this.lblEnvironment);
        this.Controls.Add(this.fsCommand);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.lblQtVersion);
        this.Controls.Add(this.cbQtVersion);
        this.MaximumSize = new System.Drawing.Size(2000, 201 + 38);
        this.MinimumSize = new System.Drawing.Size(410, 201 + 38);
        this.Name = "ExternallyBuiltQMakeProjectSettingsForm";
        this.Text = "Configure Qt Settings";
        this.Controls.SetChildIndex(this.cbQtVersion, 0);
        this.Controls.SetChildIndex(this.lblQtVersion, 0);
        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.fsCommand, 0);
        this.Controls.SetChildIndex(this.lblEnvironment, 0);
        this.Controls.SetChildIndex(this.eeEnvironment, 0);
        this.Controls.SetChildIndex(this.lblCommand, 0);
        this.Controls.SetChildIndex(this.label2, 0);
        this.Controls.SetChildIndex(this.txtArgs, 0);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    #endregion
}
