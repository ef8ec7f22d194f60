/*
 * A window whose only content is a docked device terminal control; the settings given to the
 * constructor are loaded into that control when the form is first shown.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using VisualTTY.DeviceTerminal;

public class DeviceTerminalHostForm: BaseForm2
{
	// Members
	private DeviceTerminalSettings _Settings;
	private System.ComponentModel.IContainer components;
	private DeviceTerminalControl deviceTerminalControl1;

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Runs after base.OnShown, so the control gets its settings only once the window is on
		// screen.
		deviceTerminalControl1.LoadSettings(_Settings);
	}
	public DeviceTerminalHostForm(DeviceTerminalSettings settings): base()
	{
		InitializeComponent();
		_Settings = settings;
	}
	// Dispose of resources
	protected override void Dispose( bool disposing )
	{
		if(disposing && components != null)
			components.Dispose();
		base.Dispose( disposing );
	}

	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceTerminalHostForm));
		this.deviceTerminalControl1 = new DeviceTerminalControl();
		this.SuspendLayout();
		// 
		// deviceTerminalControl1
		// 
		this.deviceTerminalControl1.DisplayMode = false;
		this.deviceTerminalControl1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.deviceTerminalControl1.Location = new System.Drawing.Point(0, 0);
		this.deviceTerminalControl1.Name = "deviceTerminalControl1";
		this.deviceTerminalControl1.Size = new System.Drawing.Size(672, 408);
		this.deviceTerminalControl1.TabIndex = 0;
		// 
		// DeviceTerminalHostForm
		// 
		this.ClientSize = new System.Drawing.Size(672, 408);
		this.Controls.Add(this.deviceTerminalControl1);
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.Name = "DeviceTerminalHostForm";
		this.ShowIcon = true;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "SmarTTY - Raw Terminal";
		this.ResumeLayout(false);

	}
}
