partial class DeviceTerminalControl
{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceTerminalControl));
		HighlightStyle highlightStyle1 = new HighlightStyle();
		this.pnlConnectionInProgress = new System.Windows.Forms.Panel();
		this.linkLabel1 = new System.Windows.Forms.LinkLabel();
		this.progressBar1 = new System.Windows.Forms.ProgressBar();
		this.lblConnecting = new System.Windows.Forms.Label();
		this.toolStrip = new System.Windows.Forms.ToolStrip();
		this.lblConnection = new System.Windows.Forms.ToolStripLabel();
		this.btnDisconnect = new System.Windows.Forms.ToolStripButton();
		this.btnReconnect = new System.Windows.Forms.ToolStripButton();
		this.btnSend = new System.Windows.Forms.ToolStripSplitButton();
		this.sendAsHEXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.sendImmediatelyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.txtHexInput = new System.Windows.Forms.ToolStripTextBox();
		this.lblSend = new System.Windows.Forms.ToolStripLabel();
		this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
		this.toolStripButton3 = new System.Windows.Forms.ToolStripButton();
		this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
		this.toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
		this.terminalTypeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.cbASCII = new System.Windows.Forms.ToolStripMenuItem();
		this.hexToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.echoTypedCharactersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.changeSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.lblBaudRate = new System.Windows.Forms.ToolStripLabel();
		this.cbBaudRate = new System.Windows.Forms.ToolStripComboBox();
		this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
		this.copyAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.pasteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
		this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
		this.hexTerminalControl1 = new HexTerminalControl();
		this.terminalEmulatorControl1 = new TerminalEmulatorControl2();
		this.pnlConnectionInProgress.SuspendLayout();
		this.toolStrip.SuspendLayout();
		this.contextMenuStrip1.SuspendLayout();
		this.SuspendLayout();
		//
		// pnlConnectionInProgress
		//
		this.pnlConnectionInProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
		this.pnlConnectionInProgress.Controls.Add(this.linkLabel1);
		this.pnlConnectionInProgress.Controls.Add(this.progressBar1);
		this.pnlConnectionInProgress.Controls.Add(this.lblConnecting);
		this.pnlConnectionInProgress.Location = new System.Drawing.Point(0, 0);
		this.pnlConnectionInProgress.Name = "pnlConnectionInProgress";
		this.pnlConnectionInProgress.Size = new System.Drawing.Size(634, 236);
		this.pnlConnectionInProgress.TabIndex = 1;
		this.pnlConnectionInProgress.Visible = false;
		//
		// linkLabel1
		//
		this.linkLabel1.Anchor = System.Windows.Forms.AnchorStyles.None;
		this.linkLabel1.AutoSize = true;
		this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.linkLabel1.Location = new System.Drawing.Point(266, 123);
		this.linkLabel1.Name = "linkLabel1";
		this.linkLabel1.Size = new System.Drawing.Size(88, 24);
		this.linkLabel1.TabIndex = 2;
		this.linkLabel1.TabStop = true;
		this.linkLabel1.Text = "Try again";
		this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.reconnectLink_LinkClicked);
		//
		// progressBar1
		//
		this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar1.Location = new System.Drawing.Point(65, 123);
		this.progressBar1.Name = "progressBar1";
		this.progressBar1.Size = new System.Drawing.Size(505, 23);
		this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
		this.progressBar1.TabIndex = 1;
		//
		// lblConnecting
		//
		this.lblConnecting.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
		this.lblConnecting.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.lblConnecting.Location = new System.Drawing.Point(3, 90);
		this.lblConnecting.Name = "lblConnecting";
		this.lblConnecting.Size = new System.Drawing.Size(628, 30);
		this.lblConnecting.TabIndex = 0;
		this.lblConnecting.Text = "Connecting...";
		this.lblConnecting.TextAlign = System.Drawing.ContentAlignment.TopCenter;
		//
		// toolStrip
		//
		this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.lblConnection, this.btnDisconnect, this.btnReconnect, this.btnSend, this.txtHexInput, this.lblSend, this.toolStripButton1, this.toolStripButton3, this.toolStripButton2, this.toolStripDropDownButton1, this.lblBaudRate, this.cbBaudRate });
		this.toolStrip.Location = new System.Drawing.Point(0, 0);
		this.toolStrip.Name = "toolStrip1";
		this.toolStrip.Size = new System.Drawing.Size(634, 25);
		this.toolStrip.TabIndex = 3;
		this.toolStrip.Text = "Paste binary file";
		//
		// lblConnection
		//
		this.lblConnection.Name = "lblConnection";
		this.lblConnection.Size = new System.Drawing.Size(65, 22);
		this.lblConnection.Text = "Connected";
		//
		// btnDisconnect
		//
		this.btnDisconnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnDisconnect.Image = (System.Drawing.Image)(resources.GetObject("btnDisconnect.Image"));
		this.btnDisconnect.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnDisconnect.Name = "btnDisconnect";
		this.btnDisconnect.Size = new System.Drawing.Size(23, 22);
		this.btnDisconnect.Text = "Disconnect";
		this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
		//
		// btnReconnect
		//
		this.btnReconnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnReconnect.Image = (System.Drawing.Image)(resources.GetObject("btnReconnect.Image"));
		this.btnReconnect.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnReconnect.Name = "btnReconnect";
		this.btnReconnect.Size = new System.Drawing.Size(23, 22);
		this.btnReconnect.Text = "Reconnect";
		this.btnReconnect.Click += new System.EventHandler(this.btnReconnect_Click);
		//
		// btnSend
		//
		this.btnSend.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
		this.btnSend.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnSend.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.sendAsHEXToolStripMenuItem, this.sendImmediatelyToolStripMenuItem });
		this.btnSend.Image = (System.Drawing.Image)(resources.GetObject("btnSend.Image"));
		this.btnSend.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnSend.Name = "btnSend";
		this.btnSend.Size = new System.Drawing.Size(32, 22);
		this.btnSend.Text = "Send";
		this.btnSend.ButtonClick += new System.EventHandler(this.btnSend_ButtonClick);
		//
		// sendAsHEXToolStripMenuItem
		//
		this.sendAsHEXToolStripMenuItem.Checked = true;
		this.sendAsHEXToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
		this.sendAsHEXToolStripMenuItem.Name = "sendAsHEXToolStripMenuItem";
		this.sendAsHEXToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
		this.sendAsHEXToolStripMenuItem.Text = "Send as HEX";
		this.sendAsHEXToolStripMenuItem.Click += new System.EventHandler(this.sendAsHEXToolStripMenuItem_Click);
		//
		// sendImmediatelyToolStripMenuItem
		//
		this.sendImmediatelyToolStripMenuItem.Checked = true;
		this.sendImmediatelyToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
		this.sendImmediatelyToolStripMenuItem.Name = "sendImmediatelyToolStripMenuItem";
		this.sendImmediatelyToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
		this.sendImmediatelyToolStripMenuItem.Text = "Send as you type";
		this.sendImmediatelyToolStripMenuItem.Click += new System.EventHandler(this.sendImmediatelyToolStripMenuItem_Click);
		//
		// txtHexInput
		//
		this.txtHexInput.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
		this.txtHexInput.Name = "txtHexInput";
		this.txtHexInput.Size = new System.Drawing.Size(100, 25);
		this.txtHexInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtHexInput_KeyDown);
		this.txtHexInput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtHexInput_KeyPress);
		this.txtHexInput.TextChanged += new System.EventHandler(this.sendImmediatelyToolStripMenuItem_Changed);
		//
		// lblSend
		//
		this.lblSend.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
		this.lblSend.Name = "lblSend";
		this.lblSend.Size = new System.Drawing.Size(72, 22);
		this.lblSend.Text = "Send values:";
		//
		// toolStripButton1
		//
		this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.toolStripButton1.Image = (System.Drawing.Image)(resources.GetObject("toolStripButton1.Image"));
		this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.toolStripButton1.Name = "toolStripButton1";
		this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
		this.toolStripButton1.Text = "Clear contents";
		this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
		//
		// toolStripButton3
		//
		this.toolStripButton3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.toolStripButton3.Image = (System.Drawing.Image)(resources.GetObject("toolStripButton3.Image"));
		this.toolStripButton3.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.toolStripButton3.Name = "toolStripButton3";
		this.toolStripButton3.Size = new System.Drawing.Size(23, 22);
		this.toolStripButton3.Text = "Send a binary file";
		this.toolStripButton3.Click += new System.EventHandler(this.sendToolStripButton3_Click);
		//
		// toolStripButton2
		//
		this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.toolStripButton2.Image = (System.Drawing.Image)(resources.GetObject("toolStripButton2.Image"));
		this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.toolStripButton2.Name = "toolStripButton2";
		this.toolStripButton2.Size = new System.Drawing.Size(23, 22);
		this.toolStripButton2.Text = "Save output to file";
		this.toolStripButton2.Click += new System.EventHandler(this.sendBinaryFileToolStripMenuItem_Click);
		//
		// toolStripDropDownButton1
		//
		this.toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.toolStripDropDownButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.terminalTypeToolStripMenuItem,
            this.echoTypedCharactersToolStripMenuItem,
            this.changeSettingsToolStripMenuItem});
		this.toolStripDropDownButton1.Image = (System.Drawing.Image)(resources.GetObject("toolStripDropDownButton1.Image"));
		this.toolStripDropDownButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.toolStripDropDownButton1.Name = "toolStripDropDownButton1";
		this.toolStripDropDownButton1.Size = new System.Drawing.Size(29, 22);
		this.toolStripDropDownButton1.Text = "Settings";
		//
		// terminalTypeToolStripMenuItem
		//
		this.terminalTypeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cbASCII,
            this.hexToolStripMenuItem});
		this.terminalTypeToolStripMenuItem.Name = "terminalTypeToolStripMenuItem";
		this.terminalTypeToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
		this.terminalTypeToolStripMenuItem.Text = "Terminal type";
		//
		// cbASCII
		//
		this.cbASCII.Name = "cbASCII";
		this.cbASCII.Size = new System.Drawing.Size(102, 22);
		this.cbASCII.Text = "ASCII";
		this.cbASCII.Click += new System.EventHandler(this.cbASCII_Click);
		//
		// hexToolStripMenuItem
		//
		this.hexToolStripMenuItem.Name = "cbHEX";
		this.hexToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
		this.hexToolStripMenuItem.Text = "HEX";
		this.hexToolStripMenuItem.Click += new System.EventHandler(this.cbHEX_Click);
		//
		// echoTypedCharactersToolStripMenuItem
		//
		this.echoTypedCharactersToolStripMenuItem.Name = "echoTypedCharactersToolStripMenuItem";
		this.echoTypedCharactersToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
		this.echoTypedCharactersToolStripMenuItem.Text = "Echo typed characters";
		this.echoTypedCharactersToolStripMenuItem.Click += new System.EventHandler(this.echoTypedCharactersToolStripMenuItem_Click);
		//
		// changeSettingsToolStripMenuItem
		//
		this.changeSettingsToolStripMenuItem.Name = "changeSettingsToolStripMenuItem";
		this.changeSettingsToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
		this.changeSettingsToolStripMenuItem.Text = "Connection settings...";
		this.changeSettingsToolStripMenuItem.Click += new System.EventHandler(this.changeSettingsToolStripMenuItem_Click);
		//
		// lblBaudRate
		//
		this.lblBaudRate.Name = "lblBaudRate";
		this.lblBaudRate.Size = new System.Drawing.Size(60, 22);
		this.lblBaudRate.Text = "Baud rate:";
		//
		// cbBaudRate
		//
		this.cbBaudRate.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "74880", "115200" });
		this.cbBaudRate.Name = "cbBaudRate";
		this.cbBaudRate.Size = new System.Drawing.Size(121, 25);
		this.cbBaudRate.SelectedIndexChanged += new System.EventHandler(this.cbBaudRate_Changed);
		this.cbBaudRate.Leave += new System.EventHandler(this.cbBaudRate_Changed);
		this.cbBaudRate.KeyDown += new System.Windows.Forms.KeyEventHandler(cbBaudRate_KeyDown);
		//
		// contextMenuStrip1
		//
		this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyAllToolStripMenuItem,
            this.pasteToolStripMenuItem});
		this.contextMenuStrip1.Name = "contextMenuStrip1";
		this.contextMenuStrip1.Size = new System.Drawing.Size(118, 48);
		//
		// copyAllToolStripMenuItem
		//
		this.copyAllToolStripMenuItem.Image = (System.Drawing.Image)(resources.GetObject("copyAllToolStripMenuItem.Image"));
		this.copyAllToolStripMenuItem.Name = "copyAllToolStripMenuItem";
		this.copyAllToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
		this.copyAllToolStripMenuItem.Text = "Copy all";
		this.copyAllToolStripMenuItem.Click += new System.EventHandler(this.copyAllToolStripMenuItem_Click);
		//
		// pasteToolStripMenuItem
		//
		this.pasteToolStripMenuItem.Image = (System.Drawing.Image)(resources.GetObject("pasteToolStripMenuItem.Image"));
		this.pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
		this.pasteToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
		this.pasteToolStripMenuItem.Text = "Paste";
		this.pasteToolStripMenuItem.Click += new System.EventHandler(this.pasteToolStripMenuItem_Click);
		//
		// openFileDialog1
		//
		this.openFileDialog1.Filter = "All files|*.*";
		this.openFileDialog1.Title = "Send a binary file";
		//
		// saveFileDialog1
		//
		this.saveFileDialog1.Filter = "All files|*.*";
		this.saveFileDialog1.Title = "Save output to a file";
		//
		// hexTerminalControl1
		//
		this.hexTerminalControl1.ContextMenuStrip = this.contextMenuStrip1;
		this.hexTerminalControl1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.hexTerminalControl1.IsReadOnly = false;
		this.hexTerminalControl1.Location = new System.Drawing.Point(0, 0);
		this.hexTerminalControl1.Name = "hexTerminalControl1";
		this.hexTerminalControl1.Size = new System.Drawing.Size(634, 236);
		this.hexTerminalControl1.TabIndex = 4;
		this.hexTerminalControl1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Hex_KeyPress);
		//
		// terminalEmulatorControl1
		//
		((ITerminalOptions)this.terminalEmulatorControl1).t3 = 0;
		this.terminalEmulatorControl1.AutoScroll = true;
		((ITerminalOptions)this.terminalEmulatorControl1).z = true;
		this.terminalEmulatorControl1.BackColor = System.Drawing.Color.Black;
		this.terminalEmulatorControl1.BellMode = TerminalEmulatorControl2.BeepMode.None;
		this.terminalEmulatorControl1.BellWaveFile = null;
		this.terminalEmulatorControl1.DisplayTimingBar = false;
		this.terminalEmulatorControl1.BorderColor = System.Drawing.Color.White;
		this.terminalEmulatorControl1.z = false;
		this.terminalEmulatorControl1.Bounds = new System.Drawing.Rectangle(0, 0, 0, 0);
		this.terminalEmulatorControl1.WordWrap = true;
		this.terminalEmulatorControl1.ContextMenuStrip = this.contextMenuStrip1;
		((TextBrowserControl)this.terminalEmulatorControl1).TabWidth = 8;
		this.terminalEmulatorControl1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.terminalEmulatorControl1.DeferLayout = false;
		this.terminalEmulatorControl1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
		this.terminalEmulatorControl1.ForeColor = System.Drawing.Color.LightGray;
		this.terminalEmulatorControl1.CaretLocked = true;
		this.terminalEmulatorControl1.ExtendHighlightToEnd = false;
		this.terminalEmulatorControl1.CaretHidden = false;
		this.terminalEmulatorControl1.MarginsHidden = true;
		this.terminalEmulatorControl1.HorizontalScrollBarVisible = false;
		this.terminalEmulatorControl1.LocalEcho = false;
		this.terminalEmulatorControl1.PaddingWidth = 0;
		this.terminalEmulatorControl1.ShowLineNumbers = true;
		this.terminalEmulatorControl1.ScrollRow = 0;
		this.terminalEmulatorControl1.Location = new System.Drawing.Point(0, 0);
		this.terminalEmulatorControl1.SelectionStyle = highlightStyle1;
		this.terminalEmulatorControl1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
		this.terminalEmulatorControl1.MaxBufferLength = 0;
		this.terminalEmulatorControl1.MouseTracking = TerminalEmulatorControl2.CursorStyle.Off;
		this.terminalEmulatorControl1.Name = "terminalEmulatorControl1";
		this.terminalEmulatorControl1.EnterSequence = null;
		this.terminalEmulatorControl1.OverwriteMode = false;
		this.terminalEmulatorControl1.IsReadOnly = true;
		this.terminalEmulatorControl1.ScrollFromTop = false;
		this.terminalEmulatorControl1.ShowControlCodes = false;
		this.terminalEmulatorControl1.SingleLine = false;
		this.terminalEmulatorControl1.Size = new System.Drawing.Size(634, 236);
		this.terminalEmulatorControl1.ScaleMode = false;
		this.terminalEmulatorControl1.TabIndex = 0;
		this.terminalEmulatorControl1.TabWidth = 4;
		this.terminalEmulatorControl1.WheelScroll = int.MaxValue;
		this.terminalEmulatorControl1.Buffer2 = null;
		this.terminalEmulatorControl1.TranslateDialogKeys = false;
		this.terminalEmulatorControl1.IsModified = false;
		this.terminalEmulatorControl1.VerticalScrollBarVisible = true;
		this.terminalEmulatorControl1.WindowTitle = null;
		this.terminalEmulatorControl1.DataSent += new TerminalEmulatorControl2.InputEventHandler(this.terminalEmulatorControl1_DataEntered);
		//
		// DeviceTerminalControl
		//
		this.Controls.Add(this.toolStrip);
		this.Controls.Add(this.hexTerminalControl1);
		this.Controls.Add(this.terminalEmulatorControl1);
		this.Controls.Add(this.pnlConnectionInProgress);
		this.Name = "DeviceTerminalControl";
		this.Size = new System.Drawing.Size(634, 236);
		this.pnlConnectionInProgress.ResumeLayout(false);
		this.pnlConnectionInProgress.PerformLayout();
		this.toolStrip.ResumeLayout(false);
		this.toolStrip.PerformLayout();
		this.contextMenuStrip1.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	#endregion

	private TerminalEmulatorControl2 terminalEmulatorControl1;
	private System.Windows.Forms.Panel pnlConnectionInProgress;
	private System.Windows.Forms.Label lblConnecting;
	private System.Windows.Forms.ProgressBar progressBar1;
	private System.Windows.Forms.ToolStrip toolStrip;
	private System.Windows.Forms.ToolStripButton btnDisconnect;
	private System.Windows.Forms.ToolStripLabel lblConnection;
	private System.Windows.Forms.ToolStripButton btnReconnect;
	private System.Windows.Forms.LinkLabel linkLabel1;
	private System.Windows.Forms.ToolStripSplitButton btnSend;
	private System.Windows.Forms.ToolStripTextBox txtHexInput;
	private System.Windows.Forms.ToolStripLabel lblSend;
	private System.Windows.Forms.ToolStripMenuItem sendAsHEXToolStripMenuItem;
	private System.Windows.Forms.ToolStripMenuItem sendImmediatelyToolStripMenuItem;
	private HexTerminalControl hexTerminalControl1;
	private System.Windows.Forms.ToolStripButton toolStripButton1;
	private System.Windows.Forms.ToolStripButton toolStripButton3;
	private System.Windows.Forms.ToolStripButton toolStripButton2;
	private System.Windows.Forms.OpenFileDialog openFileDialog1;
	private System.Windows.Forms.SaveFileDialog saveFileDialog1;
	private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
	private System.Windows.Forms.ToolStripMenuItem copyAllToolStripMenuItem;
	private System.Windows.Forms.ToolStripMenuItem pasteToolStripMenuItem;
	private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton1;
	private System.Windows.Forms.ToolStripMenuItem terminalTypeToolStripMenuItem;
	private System.Windows.Forms.ToolStripMenuItem cbASCII;
	private System.Windows.Forms.ToolStripMenuItem hexToolStripMenuItem;
	private System.Windows.Forms.ToolStripMenuItem echoTypedCharactersToolStripMenuItem;
	private System.Windows.Forms.ToolStripMenuItem changeSettingsToolStripMenuItem;
	private System.Windows.Forms.ToolStripLabel lblBaudRate;
	private System.Windows.Forms.ToolStripComboBox cbBaudRate;
}
