/*
 * A Windows Forms control that holds an Android device serial in a text box, with a "..." button
 * that lets the user pick a connected device. Edits to the box and picks from the button both
 * raise SettingsChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The control exposes the device serial through properties named AndroidDeviceName and ScaleMode, which read and write
/// the text box directly, and raises SettingsChanged whenever that text changes.
/// </summary>
[DefaultEvent("SettingsChanged"), DefaultProperty("AndroidDeviceName")]
public class AndroidDeviceSelector : UserControlBase
{
	private IContainer components;
	private Button btnDeviceName;
	private TextBox txtDeviceName;

	/// <summary>
	/// Raised with this control as sender and null event args. Every TextChanged on the box raises
	/// it, whether the text was typed or set through either property.
	/// </summary>
	public event EventHandler SettingsChanged;

	[DefaultValue("")]
	public string ScaleMode { get { return txtDeviceName.Text; } set { txtDeviceName.Text = value; } }

	[DefaultValue("")]
	public string AndroidDeviceName { get { return txtDeviceName.Text; } set { txtDeviceName.Text = value; } }

	protected override Control ContentControl { get { return txtDeviceName; } }

	private void OnSettingsChanged(object sender, EventArgs e)
	{
		if (SettingsChanged != null)
			SettingsChanged(this, null);
	}

	private void btnDeviceName_Click(object sender, EventArgs e)
	{
		// The devices are listed with adb at AndroidSdkTools.AdbPath. A null result from the
		// selection form, such as a cancelled dialog, leaves the text unchanged.
		AdbCommand adb = new AdbCommand(AndroidSdkTools.AdbPath, null);
		List<AdbCommand.DeviceInfo> devices = adb.GetDevices();
		bool wasSaved;
		var sel = DeviceSelectionForm.SelectDevice(devices, out wasSaved, false);
		if(sel != null)
		{
			txtDeviceName.Text = sel.SerialNumber;
			OnSettingsChanged(sender, e);
		}
	}

	public AndroidDeviceSelector()
	{
		InitializeComponent();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		btnDeviceName = new Button();
		txtDeviceName = new TextBox();
		SuspendLayout();
		btnDeviceName.Anchor = AnchorStyles.Right;
		btnDeviceName.Location = new Point(456, 0);
		btnDeviceName.Name = "btnDeviceName";
		btnDeviceName.Size = new Size(23, 23);
		btnDeviceName.TabIndex = 1;
		btnDeviceName.Text = "...";
		btnDeviceName.UseVisualStyleBackColor = true;
		btnDeviceName.Click += new EventHandler(btnDeviceName_Click);
		txtDeviceName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		txtDeviceName.Location = new Point(0, 2);
		txtDeviceName.Name = "txtDeviceName";
		txtDeviceName.Size = new Size(450, 20);
		txtDeviceName.TabIndex = 0;
		txtDeviceName.TextChanged += new EventHandler(OnSettingsChanged);
		Controls.Add(btnDeviceName);
		Controls.Add(txtDeviceName);
		MinimumSize = new Size(150, 20);
		Name = "AndroidDeviceSelector";
		Size = new Size(479, 23);
		ResumeLayout(false);
		PerformLayout();
	}
}
