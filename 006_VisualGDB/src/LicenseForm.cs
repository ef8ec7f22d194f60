/*
 * Modal dialog that shows a package's download URL and size, optionally lets the user change the
 * install folder, and lists each supplied license text on its own read-only tab. The constructor
 * fills the controls after InitializeComponent creates them; the Download & Install button sets
 * the OK result only when no license tab exists or the accept box is ticked, and callers then read
 * InstallPath.
 */
using MeldeTia.Tools;
public class LicenseForm : BaseForm2 {
    private System.ComponentModel.IContainer components;
    private FolderSelector fsInstallDir;
    private System.Windows.Forms.Label lblInstallDir;
    private System.Windows.Forms.Label lblInstalling;
    private System.Windows.Forms.Button btnDownloadInstall;
    private System.Windows.Forms.Label lblURL;
    private System.Windows.Forms.Label lblSize;
    private System.Windows.Forms.Label lblSizeValue;
    private System.Windows.Forms.ToolTip toolTip;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.CheckBox cbAccept;
    /// <summary>
    /// Returns the folder selector's current text, so the caller gets any edit the user made, or
    /// the installDir passed in when the selector is hidden.
    /// </summary>
    public string InstallPath {
        get {
            return this.fsInstallDir.Text;
        }
    }
    public LicenseForm(string url, long size, string installDir, bool showInstallDir, LicenseForm.EulaEntry[] eulas) {
        this.InitializeComponent();
        if (url == null) {
            this.lblURL.Text = "Unknown";
            this.toolTip.SetToolTip(this.lblURL, "");
        } else {
            this.lblURL.Text = url;
            this.toolTip.SetToolTip(this.lblURL, url);
        }
        // A size of -1 means unknown; any other value is formatted by SizeFormatter.
        if (size == -1L) {
            this.lblSizeValue.Text = "Unknown";
        } else {
            this.lblSizeValue.Text = SizeFormatter.FormatSize(size, true);
        }
        this.lblInstallDir.Visible = this.fsInstallDir.Visible = showInstallDir;
        this.fsInstallDir.Text = installDir;
        // The accept box and license area start hidden or disabled and are switched on inside the
        // loop, so a null or empty eulas array leaves them off.
        this.cbAccept.Visible = false;
        this.label1.Enabled = false;
        this.tabControl1.Enabled = false;
        if (eulas != null) {
            foreach (LicenseForm.EulaEntry eula in eulas) {
                this.cbAccept.Visible = true;
                this.label1.Enabled = true;
                this.tabControl1.Enabled = true;
                // A tab title is the entry's Title plus " EULA", e.g. "NDK" gives "NDK EULA".
                System.Windows.Forms.TabPage page = new System.Windows.Forms.TabPage(eula.Title + " EULA");
                System.Windows.Forms.RichTextBox textBox = new System.Windows.Forms.RichTextBox();
                textBox.Text = eula.Text;
                textBox.Parent = page;
                textBox.ReadOnly = true;
                textBox.Dock = System.Windows.Forms.DockStyle.Fill;
                this.tabControl1.TabPages.Add(page);
            }
        }
    }
    private void btnDownloadInstall_Click(object sender, System.EventArgs e) {
        if (!this.cbAccept.Checked && this.tabControl1.TabPages.Count > 0) {
            MessageDialogs.ShowError("You need to accept the license agreement(s) before installing the packages.", new object[0]);
            return;
        }
        // Setting DialogResult on a modal form closes it and returns OK to the ShowDialog caller.
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }
    protected override void Dispose(bool disposing) {
        if (disposing && this.components != null) {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        this.lblInstallDir = new System.Windows.Forms.Label();
        this.lblInstalling = new System.Windows.Forms.Label();
        this.btnDownloadInstall = new System.Windows.Forms.Button();
        this.lblURL = new System.Windows.Forms.Label();
        this.lblSize = new System.Windows.Forms.Label();
        lblSizeValue = new System.Windows.Forms.Label();
        this.toolTip = new System.Windows.Forms.ToolTip(this.components);
        this.fsInstallDir = new FolderSelector();
        label1 = new System.Windows.Forms.Label();
        this.tabControl1 = new System.Windows.Forms.TabControl();
        this.cbAccept = new System.Windows.Forms.CheckBox();
        this.SuspendLayout();
        this.lblInstallDir.AutoSize = true;
        this.lblInstallDir.Location = new System.Drawing.Point(12, 47);
        this.lblInstallDir.Name = "lblInstallDir";
        this.lblInstallDir.Size = new System.Drawing.Size(103, 13);
        this.lblInstallDir.TabIndex = 0;
        this.lblInstallDir.Text = "Installation directory:";
        this.lblInstalling.AutoSize = true;
        this.lblInstalling.Location = new System.Drawing.Point(12, 9);
        this.lblInstalling.Name = "lblInstalling";
        this.lblInstalling.Size = new System.Drawing.Size(67, 13);
        this.lblInstalling.TabIndex = 0;
        this.lblInstalling.Text = "Installing file:";
        this.btnDownloadInstall.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnDownloadInstall.AutoSize = true;
        this.btnDownloadInstall.Location = new System.Drawing.Point(340, 253);
        this.btnDownloadInstall.Name = "btnDownloadInstall";
        this.btnDownloadInstall.Size = new System.Drawing.Size(150, 23);
        this.btnDownloadInstall.TabIndex = 4;
        this.btnDownloadInstall.Text = "Download && Install";
        this.btnDownloadInstall.UseVisualStyleBackColor = true;
        this.btnDownloadInstall.Click += new System.EventHandler(this.btnDownloadInstall_Click);
        this.lblURL.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.lblURL.Location = new System.Drawing.Point(85, 9);
        this.lblURL.Name = "lblURL";
        this.lblURL.Size = new System.Drawing.Size(405, 13);
        this.lblURL.TabIndex = 0;
        this.lblURL.Text = "URL Unknown";
        this.lblSize.AutoSize = true;
        this.lblSize.Location = new System.Drawing.Point(12, 25);
        this.lblSize.Name = "lblSize";
        this.lblSize.Size = new System.Drawing.Size(30, 13);
        this.lblSize.TabIndex = 0;
        this.lblSize.Text = "Size:";
        lblSizeValue.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblSizeValue.Location = new System.Drawing.Point(85, 25);
        lblSizeValue.Name = "lblSizeValue";
        lblSizeValue.Size = new System.Drawing.Size(405, 13);
        lblSizeValue.TabIndex = 0;
        lblSizeValue.Text = "Size Unknown";
        this.fsInstallDir.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.fsInstallDir.Location = new System.Drawing.Point(121, 41);
        this.fsInstallDir.MinimumSize = new System.Drawing.Size(300, 20);
        this.fsInstallDir.ControlName = "fsInstallDir";
        ((FileSelectorBase)this.fsInstallDir).DefaultPath = null;
        this.fsInstallDir.Size = new System.Drawing.Size(369, 24);
        this.fsInstallDir.TabIndex = 1;
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(12, 73);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(111, 13);
        label1.TabIndex = 0;
        label1.Text = "License agreement(s):";
        this.tabControl1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.tabControl1.Location = new System.Drawing.Point(15, 91);
        this.tabControl1.Name = "tabControl1";
        this.tabControl1.SelectedIndex = 0;
        this.tabControl1.Size = new System.Drawing.Size(475, 156);
        this.tabControl1.TabIndex = 2;
        this.cbAccept.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.cbAccept.AutoSize = true;
        this.cbAccept.Location = new System.Drawing.Point(15, 257);
        this.cbAccept.Name = "cbAccept";
        this.cbAccept.Size = new System.Drawing.Size(219, 17);
        this.cbAccept.TabIndex = 3;
        this.cbAccept.Text = "I accept the license agreement(s) above.";
        this.cbAccept.UseVisualStyleBackColor = true;
        AcceptButton = this.btnDownloadInstall;
        this.ClientSize = new System.Drawing.Size(502, 288);
        this.Controls.Add(this.cbAccept);
        this.Controls.Add(this.tabControl1);
        this.Controls.Add(label1);
        this.Controls.Add(lblSizeValue);
        this.Controls.Add(this.lblSize);
        this.Controls.Add(this.lblURL);
        this.Controls.Add(this.btnDownloadInstall);
        this.Controls.Add(this.lblInstalling);
        this.Controls.Add(this.fsInstallDir);
        this.Controls.Add(this.lblInstallDir);
        MaximizeBox = true;
        this.MinimumSize = new System.Drawing.Size(518, 326);
        this.Name = "AndroidToolsInstallForm";
        this.Text = "Tool Installation";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    public class EulaEntry {
        public string Title;
        public string Text;
        public EulaEntry() {
        }
    }
}
