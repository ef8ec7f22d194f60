/*
 * Modal dialog that lists Android devices and returns the one the user picks. The devices come
 * from the list passed in, or from adb when that list is null. SelectDevice builds and shows the
 * form, then reads back the chosen row and the "don't ask again" checkbox. Each row carries its
 * DeviceInfo in its Tag, which is where SelectedDevice reads it from.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

class DeviceSelectionForm
	: FormBase {
	private AdbCommand m_adb;
	private System.ComponentModel.IContainer m_components;
	private System.Windows.Forms.Label m_lbl;
	private System.Windows.Forms.Button m_btnOpenLinuxShell;
	private System.Windows.Forms.Button m_btnCancel;
	private System.Windows.Forms.Button m_btnOK;
	private System.Windows.Forms.CheckBox m_chkDontAsk;
	private System.Windows.Forms.ListView m_adl;
	private System.Windows.Forms.ColumnHeader m_lvDeviceName;
	private System.Windows.Forms.ColumnHeader m_lvVersion;
	private System.Windows.Forms.ColumnHeader m_lvUserFriendlyName;
	public DeviceSelectionForm(List<AdbCommand.DeviceInfo> adl) {
		this.InitializeComponent();
		this.m_adb = new AdbCommand(AndroidSdkTools.AdbPath, null);
		this.PopulateDevices(adl);
	}
	/// <summary>
	/// Null when no row is selected.
	/// </summary>
	public AdbCommand.DeviceInfo SelectedDevice => this.m_adl?.SelectedItems?.Count >= 1 ? this.m_adl.SelectedItems[0].Tag as AdbCommand.DeviceInfo : null;
	/// <summary>
	/// Any result other than OK returns null with chkDontAsk false. The checkbox only counts when
	/// it was shown.
	/// </summary>
	public static AdbCommand.DeviceInfo SelectDevice(List<AdbCommand.DeviceInfo> adl, out bool chkDontAsk, bool chkShow = true) {
		using (DeviceSelectionForm frm = new DeviceSelectionForm(adl)) {
			frm.m_chkDontAsk.Visible = chkShow;
			if (frm.ShowDialog() != DialogResult.OK) {
				chkDontAsk = false;
				return null;
			}
			chkDontAsk = frm.m_chkDontAsk.Checked && chkShow;
			return frm.SelectedDevice;
		}
	}
	/// <summary>
	/// Subitems follow the column order: name, version, virtual device name. The first row is
	/// preselected so OK works at once. An error is reported and may leave the list partly filled.
	/// </summary>
	private void PopulateDevices(List<AdbCommand.DeviceInfo> adl) {
		this.m_adl.Items.Clear();
		try {
			// -- Did we get a list of devices? No? Try getting it ourselfs...
			if (adl == null)
				adl = this.m_adb.GetDevices();

			// -- List devices
			foreach (var v in adl) {
				var lvi = this.m_adl.Items.Add(v.m_name);
				lvi.Tag = v;
				// - SubItem: Android version
				lvi.SubItems.Add(v.m_version);
				// - SubItem: Short name
				lvi.SubItems.Add(v.m_name_sub);
			}

			// -- Select first device in list
			if (this.m_adl.Items.Count > 0)
				this.m_adl.Items[0].Selected = true;
		} catch (Exception ex) {
			MessageDialogs.HandleException(ex);
		}
	}
	private void OpenLinuxShellClicked(object sender, EventArgs e) {
		try {
			AdbCommand.DeviceInfo adb_device = this.SelectedDevice;
			if (adb_device == null)
				throw new Exception("No device was selected");
			this.m_adb.OpenLinuxShell(adb_device);
		} catch (Exception ex) {
			MessageDialogs.HandleException(ex);
		}
	}
	private void OkClicked(object sender, EventArgs e) {
		try {
			AdbCommand.DeviceInfo adb_device = this.SelectedDevice;
			if (adb_device == null)
				throw new Exception("No device was selected");
			this.DialogResult = DialogResult.OK;
		} catch (Exception ex) {
			// Resetting to None keeps the dialog open after the error message.
			this.DialogResult = DialogResult.None;
			MessageDialogs.HandleException(ex);
		}
	}
	private void DeviceListDoubleClick(object sender, EventArgs e) {
		this.DialogResult = DialogResult.OK;
	}
	private void DeviceListKeyDown(object sender, KeyEventArgs e) {
		// Enter accepts only when a row is selected.
		if (e.KeyCode == Keys.Return && this.SelectedDevice != null)
			this.DialogResult = DialogResult.OK;
	}
	protected override void Dispose(bool disposing) {
		if (disposing && (this.m_components != null)) {
			this.m_components.Dispose();
		}
		base.Dispose(disposing);
	}
	private void InitializeComponent() {
		this.m_lbl = new System.Windows.Forms.Label();
		this.m_btnOpenLinuxShell = new System.Windows.Forms.Button();
		this.m_btnCancel = new System.Windows.Forms.Button();
		this.m_btnOK = new System.Windows.Forms.Button();
		this.m_chkDontAsk = new System.Windows.Forms.CheckBox();
		this.m_adl = new System.Windows.Forms.ListView();
		this.m_lvDeviceName = new System.Windows.Forms.ColumnHeader();
		this.m_lvVersion = new System.Windows.Forms.ColumnHeader();
		this.m_lvUserFriendlyName = new System.Windows.Forms.ColumnHeader();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.m_lbl.AutoSize = true;
		this.m_lbl.Location = new System.Drawing.Point(12, 9);
		this.m_lbl.Name = "label1";
		this.m_lbl.Size = new System.Drawing.Size(162, 13);
		this.m_lbl.TabIndex = 0;
		this.m_lbl.Text = "Please select an Android device:";
		// 
		// button1
		// 
		this.m_btnOpenLinuxShell.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
		this.m_btnOpenLinuxShell.Location = new System.Drawing.Point(12, 227);
		this.m_btnOpenLinuxShell.Name = "button1";
		this.m_btnOpenLinuxShell.Size = new System.Drawing.Size(129, 23);
		this.m_btnOpenLinuxShell.TabIndex = 3;
		this.m_btnOpenLinuxShell.Text = "Open Linux shell";
		this.m_btnOpenLinuxShell.UseVisualStyleBackColor = true;
		this.m_btnOpenLinuxShell.Click += new System.EventHandler(this.OpenLinuxShellClicked);
		// 
		// btnCancel
		// 
		this.m_btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		this.m_btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.m_btnCancel.Location = new System.Drawing.Point(297, 227);
		this.m_btnCancel.Name = "btnCancel";
		this.m_btnCancel.Size = new System.Drawing.Size(75, 23);
		this.m_btnCancel.TabIndex = 5;
		this.m_btnCancel.Text = "Cancel";
		this.m_btnCancel.UseVisualStyleBackColor = true;
		// 
		// btnOK
		// 
		this.m_btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		this.m_btnOK.Location = new System.Drawing.Point(216, 227);
		this.m_btnOK.Name = "btnOK";
		this.m_btnOK.Size = new System.Drawing.Size(75, 23);
		this.m_btnOK.TabIndex = 4;
		this.m_btnOK.Text = "OK";
		this.m_btnOK.UseVisualStyleBackColor = true;
		this.m_btnOK.Click += new System.EventHandler(this.OkClicked);
		// 
		// checkBox1
		// 
		this.m_chkDontAsk.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
		this.m_chkDontAsk.AutoSize = true;
		this.m_chkDontAsk.Location = new System.Drawing.Point(12, 204);
		this.m_chkDontAsk.Name = "checkBox1";
		this.m_chkDontAsk.Size = new System.Drawing.Size(224, 17);
		this.m_chkDontAsk.TabIndex = 2;
		this.m_chkDontAsk.Text = "Remember my choice and don't ask again";
		this.m_chkDontAsk.UseVisualStyleBackColor = true;
		// 
		// listView1
		// 
		this.m_adl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.m_adl.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.m_lvDeviceName,
            this.m_lvVersion,
            this.m_lvUserFriendlyName});
		this.m_adl.FullRowSelect = true;
		this.m_adl.GridLines = true;
		this.m_adl.Location = new System.Drawing.Point(15, 25);
		this.m_adl.Margin = new System.Windows.Forms.Padding(0);
		this.m_adl.MultiSelect = false;
		this.m_adl.Name = "listView1";
		this.m_adl.Size = new System.Drawing.Size(357, 176);
		this.m_adl.TabIndex = 6;
		this.m_adl.UseCompatibleStateImageBehavior = false;
		this.m_adl.View = System.Windows.Forms.View.Details;
		this.m_adl.HideSelection = false;
		this.m_adl.DoubleClick += new System.EventHandler(this.DeviceListDoubleClick);
		this.m_adl.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DeviceListKeyDown);
		// 
		// columnHeader1
		// 
		this.m_lvDeviceName.Text = "Internal name";
		this.m_lvDeviceName.Width = 120;
		// 
		// columnHeader2
		// 
		this.m_lvVersion.Text = "Version";
		this.m_lvVersion.Width = 80;
		// 
		// columnHeader3
		// 
		this.m_lvUserFriendlyName.Text = "Virtual device name";
		this.m_lvUserFriendlyName.Width = 150;
		// 
		// AndroidDeviceListForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.CancelButton = this.m_btnCancel;
		this.ClientSize = new System.Drawing.Size(384, 262);
		this.Controls.Add(this.m_adl);
		this.Controls.Add(this.m_chkDontAsk);
		this.Controls.Add(this.m_btnOK);
		this.Controls.Add(this.m_btnCancel);
		this.Controls.Add(this.m_btnOpenLinuxShell);
		this.Controls.Add(this.m_lbl);
		this.MinimizeBox = false;
		this.MinimumSize = new System.Drawing.Size(330, 144);
		this.Name = "AndroidDeviceListForm";
		this.ShowIcon = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "Device Selection";
		this.ResumeLayout(false);
		this.PerformLayout();

	}
}
