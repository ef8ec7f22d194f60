/*
 * Lets the user keep the port's default serial settings or enter baud rate, data bits, parity,
 * stop bits and flow control by hand. The constructor fills the combo boxes through
 * RestoreSelection, and OnAccept turns the choices back into an AdvancedSerialPortSettings, or
 * null for defaults, exposed through SelectedSettings. Whenever data bits, parity or stop bits
 * change, and when the baud text is edited, RecalculateRateTime shows the resulting maximum byte
 * rate.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using static VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;

/// <summary>
/// COM port settings chooser
/// </summary>
public class SerialSettingsDialog : BaseForm {
    /// <summary>
    /// Stays null until OnAccept runs, and is set back to null there when the default option is
    /// chosen.
    /// </summary>
    private AdvancedSerialPortSettings settings = null;
    private System.ComponentModel.IContainer components = null;
    private RadioButton rbDefault;
    private RadioButton rbManual;
    private Panel pnlAdvancedSettings;
    private Label lblBitsPerSecond;
    private ComboBox cbBitsPerSecond;
    private ComboBox cbFlowControl;
    private ComboBox cbStopBits;
    private Label lblFlowControl;
    private ComboBox cbParity;
    private Label lblStopBits;
    private ComboBox cbDataBits;
    private Label lblParity;
    private Label lblDataBits;
    private Label lblMaximumSpeed;
    private Label lblMaximumSpeedCaption;

    /// <summary>
    /// Intializes UI form
    /// </summary>
    public SerialSettingsDialog(AdvancedSerialPortSettings currentSettings, string defaultDeviceName) {
        InitializeComponent();
        if (string.IsNullOrEmpty(defaultDeviceName))
            defaultDeviceName = "the selected COM port";
        // The radio button's designer text ends with "for ", so the device name completes the
        // sentence.
        rbDefault.Text += defaultDeviceName;

        // restore selection and settings by user
        // if current settings are null, user is asking for default.
        if (currentSettings == null) {
            // The panel starts disabled in InitializeComponent and stays so here; only checking
            // rbManual enables it through rbManual_CheckedChanged.
            rbDefault.Checked = true;
            // Loading a fresh settings object still fills the combos, so switching to manual
            // starts from sensible values.
            RestoreSelection(new AdvancedSerialPortSettings());
        }
        else {
            rbManual.Checked = true;
            RestoreSelection(currentSettings);
        }
    }

    /// <summary>
    /// Restores UI state basing on settings
    /// </summary>
    /// <param name="settings"></param>
    private void RestoreSelection(AdvancedSerialPortSettings settings) {
        // Setting SelectedIndex below raises SelectedIndexChanged, which refreshes the speed
        // label.
        this.cbBitsPerSecond.Text = settings.BaudRate.ToString();
        // Combo indices mirror the values: data bits 5 to 8 sit at indices 0 to 3, and the enum
        // values are the indices. An out-of-range value throws, which is swallowed, leaving that
        // combo unchanged.
        try { this.cbDataBits.SelectedIndex = settings.DataBits - 5; } catch {}
        try { this.cbParity.SelectedIndex = (int)settings.Parity; } catch {}
        try { this.cbStopBits.SelectedIndex = (int)settings.StopBits; } catch {}
        try { this.cbFlowControl.SelectedIndex = (int)settings.FlowControl; } catch {}
    }

    /// <summary>
    /// Switches between manual and default settings
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void rbManual_CheckedChanged(object sender, EventArgs e) {
        pnlAdvancedSettings.Enabled = rbManual.Checked;
    }

    /// <summary>
    /// A way for derived classes to tell others what settings se selected
    /// </summary>
    public AdvancedSerialPortSettings SelectedSettings {
        get { return this.settings; }
    }

    /// <summary>
    /// Defines whether entered settings are correct
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected override void OnAccept(object sender, EventArgs e) {
        if (rbDefault.Checked) {
            this.settings = null;
            base.OnAccept(sender, e);
            return;
        }
        int newBitsPerSecond;
        // On a bad baud rate the method returns without calling base.OnAccept, leaving
        // SelectedSettings as it was.
        if (!int.TryParse( cbBitsPerSecond.Text, out newBitsPerSecond)) {
            MessageBox.Show("Invalid baud rate. Should be an integer!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Inverts the index mapping used in RestoreSelection.
        this.settings = new AdvancedSerialPortSettings {
            BaudRate = newBitsPerSecond,
            DataBits = 5 + cbDataBits.SelectedIndex,
            Parity = (System.IO.Ports.Parity)cbParity.SelectedIndex,
            StopBits = (System.IO.Ports.StopBits)cbStopBits.SelectedIndex,
            FlowControl = (System.IO.Ports.Handshake)cbFlowControl.SelectedIndex,
        };
        base.OnAccept(sender, e);
    }

    private void RecalculateRateTime(object sender, EventArgs e) {
        // In theory, baud rate tells number of transmissions in one second.
        // We have to calculate number of transmissions for one char.
        int bits = (5 + cbDataBits.SelectedIndex) * 2; // ..as 2 twice per 1 bit
        bits += 2; // start bit + minimum 1 stop bit
        if (cbParity.SelectedIndex != 0)
            bits += 2; // parity bit
        int stopBits = cbStopBits.SelectedIndex;
        // Index 1 is one stop bit (+2), 2 is two (+4), 3 is 1.5 (+3); index 0 adds nothing.
        switch (stopBits) {
            case 1:
                bits += 2; break;
            case 2:
                bits += 4; break;
            case 3:
                bits += 3; break;
        }
        int actualBaudRate;
        if (!int.TryParse(cbBitsPerSecond.Text, out actualBaudRate)) {
            lblMaximumSpeed.Text = "unknown";
            return;
        }
        // Example: 8 data bits, no parity, one stop bit gives 16 + 2 + 2 = 20 half-bits, so 9600
        // baud yields 19200 / 20 = 960, shown as "960.0 bytes/s".
        double bytesPerSecond = ( (double)(actualBaudRate * 2) ) / ( (double)bits );
        //MB
        if (bytesPerSecond > 1024 * 1024) {
            lblMaximumSpeed.Text = string.Format("{0:f1} MB/s", bytesPerSecond / (1024 * 1024));
            return;
        }
        //KB
        if (bytesPerSecond > 1024) {
            lblMaximumSpeed.Text = string.Format("{0:f1} KB/s", bytesPerSecond / (1024));
            return;
        }
        // B
        lblMaximumSpeed.Text = string.Format("{0:f1} bytes/s", bytesPerSecond);
    }

    /// <summary>
    /// Overrides dispose pattern method
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Initializes UI components
    /// </summary>
    private void InitializeComponent() {
        this.rbDefault = new System.Windows.Forms.RadioButton();
        this.rbManual = new System.Windows.Forms.RadioButton();
        this.pnlAdvancedSettings = new System.Windows.Forms.Panel();
        this.lblMaximumSpeed = new System.Windows.Forms.Label();
        this.lblMaximumSpeedCaption = new System.Windows.Forms.Label();
        this.cbFlowControl = new System.Windows.Forms.ComboBox();
        this.cbStopBits = new System.Windows.Forms.ComboBox();
        this.lblFlowControl = new System.Windows.Forms.Label();
        this.cbParity = new System.Windows.Forms.ComboBox();
        this.lblStopBits = new System.Windows.Forms.Label();
        this.cbDataBits = new System.Windows.Forms.ComboBox();
        this.lblParity = new System.Windows.Forms.Label();
        this.cbBitsPerSecond = new System.Windows.Forms.ComboBox();
        this.lblDataBits = new System.Windows.Forms.Label();
        this.lblBitsPerSecond = new System.Windows.Forms.Label();
        this.pnlAdvancedSettings.SuspendLayout();
        this.SuspendLayout();
        // 
        // rbDefault
        // 
        this.rbDefault.AutoSize = true;
        this.rbDefault.Location = new System.Drawing.Point(12, 12);
        this.rbDefault.Name = "rbDefault";
        this.rbDefault.Size = new System.Drawing.Size(136, 17);
        this.rbDefault.TabIndex = 1;
        this.rbDefault.TabStop = true;
        this.rbDefault.Text = "Use default settings for ";
        this.rbDefault.UseVisualStyleBackColor = true;
        // 
        // rbManual
        // 
        this.rbManual.AutoSize = true;
        this.rbManual.Location = new System.Drawing.Point(12, 35);
        this.rbManual.Name = "rbManual";
        this.rbManual.Size = new System.Drawing.Size(194, 17);
        this.rbManual.TabIndex = 2;
        this.rbManual.TabStop = true;
        this.rbManual.Text = "Specify serial port settings manually:";
        this.rbManual.UseVisualStyleBackColor = true;
        this.rbManual.CheckedChanged += new System.EventHandler(this.rbManual_CheckedChanged);
        // 
        // pnlAdvancedSettings
        // 
        this.pnlAdvancedSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.pnlAdvancedSettings.Controls.Add(this.lblMaximumSpeed);
        this.pnlAdvancedSettings.Controls.Add(this.lblMaximumSpeedCaption);
        this.pnlAdvancedSettings.Controls.Add(this.cbFlowControl);
        this.pnlAdvancedSettings.Controls.Add(this.cbStopBits);
        this.pnlAdvancedSettings.Controls.Add(this.lblFlowControl);
        this.pnlAdvancedSettings.Controls.Add(this.cbParity);
        this.pnlAdvancedSettings.Controls.Add(this.lblStopBits);
        this.pnlAdvancedSettings.Controls.Add(this.cbDataBits);
        this.pnlAdvancedSettings.Controls.Add(this.lblParity);
        this.pnlAdvancedSettings.Controls.Add(this.cbBitsPerSecond);
        this.pnlAdvancedSettings.Controls.Add(this.lblDataBits);
        this.pnlAdvancedSettings.Controls.Add(this.lblBitsPerSecond);
        this.pnlAdvancedSettings.Enabled = false;
        this.pnlAdvancedSettings.Location = new System.Drawing.Point(31, 58);
        this.pnlAdvancedSettings.Name = "panel1";
        this.pnlAdvancedSettings.Size = new System.Drawing.Size(332, 168);
        this.pnlAdvancedSettings.TabIndex = 1;
        // 
        // lblMaximumSpeed
        // 
        this.lblMaximumSpeed.AutoSize = true;
        this.lblMaximumSpeed.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblMaximumSpeed.Location = new System.Drawing.Point(190, 145);
        this.lblMaximumSpeed.Name = "label7";
        this.lblMaximumSpeed.Size = new System.Drawing.Size(58, 13);
        this.lblMaximumSpeed.TabIndex = 3;
        this.lblMaximumSpeed.Text = "unknown";
        // 
        // lblMaximumSpeedCaption
        // 
        this.lblMaximumSpeedCaption.AutoSize = true;
        this.lblMaximumSpeedCaption.Location = new System.Drawing.Point(98, 145);
        this.lblMaximumSpeedCaption.Name = "label6";
        this.lblMaximumSpeedCaption.Size = new System.Drawing.Size(86, 13);
        this.lblMaximumSpeedCaption.TabIndex = 3;
        this.lblMaximumSpeedCaption.Text = "Maximum speed:";
        // 
        // cbFlowControl
        // 
        this.cbFlowControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.cbFlowControl.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFlowControl.FormattingEnabled = true;
        this.cbFlowControl.Items.AddRange(new object[] {
            "None",
            "Software (XON/XOFF)",
            "Hardware (RTS/CTS)",
            "Both"});
        this.cbFlowControl.Location = new System.Drawing.Point(101, 114);
        this.cbFlowControl.Name = "cbFlowControl";
        this.cbFlowControl.Size = new System.Drawing.Size(228, 21);
        this.cbFlowControl.TabIndex = 104;
        // 
        // cbStopBits
        // 
        this.cbStopBits.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.cbStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbStopBits.FormattingEnabled = true;
        this.cbStopBits.Items.AddRange(new object[] {
            "0",
            "1",
            "2",
            "1.5"});
        this.cbStopBits.Location = new System.Drawing.Point(101, 87);
        this.cbStopBits.Name = "cbStopBits";
        this.cbStopBits.Size = new System.Drawing.Size(228, 21);
        this.cbStopBits.TabIndex = 103;
        this.cbStopBits.SelectedIndexChanged += new System.EventHandler(this.RecalculateRateTime);
        // 
        // lblFlowControl
        // 
        this.lblFlowControl.AutoSize = true;
        this.lblFlowControl.Location = new System.Drawing.Point(12, 117);
        this.lblFlowControl.Name = "label5";
        this.lblFlowControl.Size = new System.Drawing.Size(67, 13);
        this.lblFlowControl.TabIndex = 0;
        this.lblFlowControl.Text = "Flow control:";
        // 
        // cbParity
        // 
        this.cbParity.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.cbParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbParity.FormattingEnabled = true;
        this.cbParity.Items.AddRange(new object[] {
            "None",
            "Odd",
            "Even",
            "Mark",
            "Space"});
        this.cbParity.Location = new System.Drawing.Point(101, 60);
        this.cbParity.Name = "cbParity";
        this.cbParity.Size = new System.Drawing.Size(228, 21);
        this.cbParity.TabIndex = 102;
        this.cbParity.SelectedIndexChanged += new System.EventHandler(this.RecalculateRateTime);
        // 
        // lblStopBits
        // 
        this.lblStopBits.AutoSize = true;
        this.lblStopBits.Location = new System.Drawing.Point(12, 90);
        this.lblStopBits.Name = "label4";
        this.lblStopBits.Size = new System.Drawing.Size(51, 13);
        this.lblStopBits.TabIndex = 0;
        this.lblStopBits.Text = "Stop bits:";
        // 
        // cbDataBits
        // 
        this.cbDataBits.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.cbDataBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbDataBits.FormattingEnabled = true;
        this.cbDataBits.Items.AddRange(new object[] {
            "5",
            "6",
            "7",
            "8"});
        this.cbDataBits.Location = new System.Drawing.Point(101, 33);
        this.cbDataBits.Name = "cbDataBits";
        this.cbDataBits.Size = new System.Drawing.Size(228, 21);
        this.cbDataBits.TabIndex = 101;
        this.cbDataBits.SelectedIndexChanged += new System.EventHandler(this.RecalculateRateTime);
        // 
        // lblParity
        // 
        this.lblParity.AutoSize = true;
        this.lblParity.Location = new System.Drawing.Point(12, 63);
        this.lblParity.Name = "label3";
        this.lblParity.Size = new System.Drawing.Size(36, 13);
        this.lblParity.TabIndex = 0;
        this.lblParity.Text = "Parity:";
        // 
        // cbBitsPerSecond
        // 
        this.cbBitsPerSecond.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.cbBitsPerSecond.FormattingEnabled = true;
        this.cbBitsPerSecond.Items.AddRange(new object[] {
            "1200",
            "2400",
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
        this.cbBitsPerSecond.Location = new System.Drawing.Point(101, 6);
        this.cbBitsPerSecond.Name = "cbBitsPerSecond";
        this.cbBitsPerSecond.Size = new System.Drawing.Size(228, 21);
        this.cbBitsPerSecond.TabIndex = 100;
        this.cbBitsPerSecond.TextUpdate += new System.EventHandler(this.RecalculateRateTime);
        // 
        // lblDataBits
        // 
        this.lblDataBits.AutoSize = true;
        this.lblDataBits.Location = new System.Drawing.Point(12, 36);
        this.lblDataBits.Name = "label2";
        this.lblDataBits.Size = new System.Drawing.Size(52, 13);
        this.lblDataBits.TabIndex = 0;
        this.lblDataBits.Text = "Data bits:";
        // 
        // lblBitsPerSecond
        // 
        this.lblBitsPerSecond.AutoSize = true;
        this.lblBitsPerSecond.Location = new System.Drawing.Point(12, 9);
        this.lblBitsPerSecond.Name = "label1";
        this.lblBitsPerSecond.Size = new System.Drawing.Size(83, 13);
        this.lblBitsPerSecond.TabIndex = 0;
        this.lblBitsPerSecond.Text = "Bits per second:";
        // 
        // SerialPortSettingsForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.ClientSize = new System.Drawing.Size(375, 269);
        this.Controls.Add(this.pnlAdvancedSettings);
        this.Controls.Add(this.rbManual);
        this.Controls.Add(this.rbDefault);
        this.MinimumSize = new System.Drawing.Size(391, 307);
        this.Name = "SerialPortSettingsForm";
        this.Text = "Serial port settings";
        this.Controls.SetChildIndex(this.rbDefault, 0);
        this.Controls.SetChildIndex(this.rbManual, 0);
        this.Controls.SetChildIndex(this.pnlAdvancedSettings, 0);
        this.pnlAdvancedSettings.ResumeLayout(false);
        this.pnlAdvancedSettings.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
