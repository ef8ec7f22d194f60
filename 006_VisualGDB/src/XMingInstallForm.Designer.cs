using System;

public class XMingInstallForm : BaseForm {
    private System.Net.Sockets.TcpClient m_testClient = null;
    private IAsyncResult m_clientConnectionResult = null;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblHeading;
    private System.Windows.Forms.PictureBox pbIcon;
    private System.Windows.Forms.Label lblError;
    private System.Windows.Forms.RadioButton rbInstallNew;
    private System.Windows.Forms.Label lblInstDir;
    private FolderSelector fsInstDir;
    private System.Windows.Forms.RadioButton rbUseExisting;
    private System.Windows.Forms.Label lblExistingEXE;
    private PathTextBox fsExistingEXE;
    private System.Windows.Forms.Timer connectionTestTimer;

    public string ExecutablePath {
        get {
            return fsExistingEXE.Text;
        }
    }

    public XMingInstallForm(System.Net.Sockets.TcpClient testClient, IAsyncResult r, string detectedExecutable) {
        InitializeComponent();
        ControlLayout.ApplyProductName(new System.Windows.Forms.Control[] { lblError });
        m_testClient = testClient;
        m_clientConnectionResult = r;
        fsExistingEXE.Text = detectedExecutable;
        fsInstDir.Text = PackageDownloader.QemuInstaller.InstallLocations.n;
        rbInstallNew.Checked = true;
    }

    protected override void OnAccept(object sender, System.EventArgs e) {
        try {
            if (rbUseExisting.Checked) {
                if (string.IsNullOrEmpty(fsExistingEXE.Text) || !System.IO.File.Exists(fsExistingEXE.Text)) {
                    throw new Exception("Please specify a valid XMing executable or enable auto-installation");
                }
            }
            else {
                if (fsInstDir.Text == "" || !System.IO.Path.IsPathRooted(fsInstDir.Text)) {
                    throw new Exception("Please enter a valid installation directory");
                }

                if (System.IO.Directory.Exists(fsInstDir.Text)) {
                    if (!MessageDialogs.AskWarning("Warning: {0} already exists. Do you want to install XMing inside it?", new object[] { fsInstDir.Text })) {
                        throw new OperationCanceledException();
                    }
                }

                System.IO.Directory.CreateDirectory(fsInstDir.Text);

                string installDir = fsInstDir.Text;
                HostHelpers.AppServices.ExecuteSafe<bool>(
                    delegate(IBuildTask currentTask) {
                        return InstallXMingLocal(currentTask, installDir);
                    },
                    "Installing XMing",
                    0,
                    new string[] { "Downloading XMing...", "Unpacking XMing..." }
                );

                fsExistingEXE.Text = fsInstDir.Text + @"\XMing.exe";
            }
        }
        catch (Exception ex) { 
            DialogResult = System.Windows.Forms.DialogResult.None; 
            MessageDialogs.HandleException(ex);
        }

    }

    private bool InstallXMingLocal(IBuildTask task, string destDir) {
        System.Net.WebClient w = HostHelpers.CreateWebClient();
        OutputCapture helper = new OutputCapture(task);
        w.DownloadProgressChanged += helper.OnDownloadProgressChanged;

        string downloadPath = HostHelpers.CreateTempFilePath();
        try {
            System.Threading.ManualResetEvent completedSignal = new System.Threading.ManualResetEvent(false);
            Exception downloadError = null;
            w.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e) {
                downloadError = e.Error;
                completedSignal.Set();
            };
            w.DownloadFileAsync(new Uri("http://downloads.example/install_redir.php?item=XMing"), downloadPath);
            completedSignal.WaitOne();
            if (downloadError != null) {
                throw downloadError;
            }

            //  Extract the archive
            string targetDir = destDir;
            System.IO.Directory.CreateDirectory(targetDir);
            task.ReportTaskCompletion(true);

            using (System.IO.FileStream fs = System.IO.File.OpenRead(downloadPath)) {
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress, true)) {
                    TarTransfer deComp = new TarTransfer(gz, targetDir, null);
                    deComp.MessageLogged += (sender, text) => helper.AppendLine(text, VisualGDB.Backend.OutputLineType.Error);
                    deComp.Extract(false, false);
                }
            }

            task.ReportTaskCompletion(true);
            task.ReportTaskProgress(0, 0, null);
        }
        finally {
            try {
                System.IO.File.Delete(downloadPath);
            }
            catch { }
        }

        return true;
    }

    void FinishConnectionTest(object sender, EventArgs e) {
        if (m_clientConnectionResult != null && m_testClient != null && m_clientConnectionResult.IsCompleted) {
            try {
                m_testClient.EndConnect(m_clientConnectionResult);
                DialogResult = System.Windows.Forms.DialogResult.Ignore;
            }
            catch {
                m_clientConnectionResult = null;
            }
        }
    }

    void lblInstallNew_CheckedChanged(object sender, EventArgs e) {
        lblInstDir.Enabled = fsInstDir.Enabled = rbInstallNew.Checked;
    }

    void rbUseExisting_CheckedChanged(object sender, EventArgs e) {
        lblExistingEXE.Enabled = fsExistingEXE.Enabled = rbUseExisting.Checked;
    }

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XMingInstallForm));
        lblHeading = new System.Windows.Forms.Label();
        pbIcon = new System.Windows.Forms.PictureBox();
        lblError = new System.Windows.Forms.Label();
        rbInstallNew = new System.Windows.Forms.RadioButton();
        lblInstDir = new System.Windows.Forms.Label();
        fsInstDir = new FolderSelector();
        rbUseExisting = new System.Windows.Forms.RadioButton();
        lblExistingEXE = new System.Windows.Forms.Label();
        fsExistingEXE = new PathTextBox();
        connectionTestTimer = new System.Windows.Forms.Timer(components);
        ((System.ComponentModel.ISupportInitialize)pbIcon).BeginInit();
        SuspendLayout();

        lblHeading.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
        lblHeading.Location = new System.Drawing.Point(101, 9);
        lblHeading.Name = "lblHeading";
        lblHeading.Size = new System.Drawing.Size(408, 27);
        lblHeading.TabIndex = 5;
        lblHeading.Text = "Missing X Server for Windows";
        lblHeading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

        pbIcon.Image = (System.Drawing.Image)resources.GetObject("pbIcon.Image");
        pbIcon.Location = new System.Drawing.Point(12, 9);
        pbIcon.Name = "pbIcon";
        pbIcon.Size = new System.Drawing.Size(80, 80);
        pbIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        pbIcon.TabIndex = 6;
        pbIcon.TabStop = false;

        lblError.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblError.Location = new System.Drawing.Point(98, 42);
        lblError.Name = "lblError";
        lblError.Size = new System.Drawing.Size(411, 47);
        lblError.TabIndex = 7;
        lblError.Text = "In order to display remote Linux windows {ProductName} requires an external program called \"X Server\". ObraVik can automatically install XMing - a MinGW-based X server for windows.";

        rbInstallNew.AutoSize = true;
        rbInstallNew.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
        rbInstallNew.Location = new System.Drawing.Point(12, 95);
        rbInstallNew.Name = "rbInstallNew";
        rbInstallNew.Size = new System.Drawing.Size(318, 24);
        rbInstallNew.TabIndex = 8;
        rbInstallNew.TabStop = true;
        rbInstallNew.Text = "Download and install XMing automatically";
        rbInstallNew.UseVisualStyleBackColor = true;
        rbInstallNew.CheckedChanged += new System.EventHandler(lblInstallNew_CheckedChanged);

        lblInstDir.AutoSize = true;
        lblInstDir.Enabled = false;
        lblInstDir.Location = new System.Drawing.Point(9, 129);
        lblInstDir.Name = "label1";
        lblInstDir.Size = new System.Drawing.Size(103, 13);
        lblInstDir.TabIndex = 9;
        lblInstDir.Text = "Installation directory:";

        fsInstDir.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        fsInstDir.Enabled = false;
        fsInstDir.Location = new System.Drawing.Point(118, 125);
        fsInstDir.MinimumSize = new System.Drawing.Size(100, 20);
        fsInstDir.ControlName = "fsInstDir";
        fsInstDir.Size = new System.Drawing.Size(393, 23);
        fsInstDir.TabIndex = 10;

        rbUseExisting.AutoSize = true;
        rbUseExisting.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
        rbUseExisting.Location = new System.Drawing.Point(12, 154);
        rbUseExisting.Name = "rbUseExisting";
        rbUseExisting.Size = new System.Drawing.Size(267, 24);
        rbUseExisting.TabIndex = 8;
        rbUseExisting.TabStop = true;
        rbUseExisting.Text = "Use an existing XMing installation:";
        rbUseExisting.UseVisualStyleBackColor = true;
        rbUseExisting.CheckedChanged += new System.EventHandler(rbUseExisting_CheckedChanged);

        lblExistingEXE.AutoSize = true;
        lblExistingEXE.Enabled = false;
        lblExistingEXE.Location = new System.Drawing.Point(9, 188);
        lblExistingEXE.Name = "label2";
        lblExistingEXE.Size = new System.Drawing.Size(89, 13);
        lblExistingEXE.TabIndex = 9;
        lblExistingEXE.Text = "XMing excutable:";

        fsExistingEXE.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        fsExistingEXE.Enabled = false;
        fsExistingEXE.Filter = "XMing Executable|xming.exe|All executables|*.exe";
        fsExistingEXE.Location = new System.Drawing.Point(118, 184);
        fsExistingEXE.MinimumSize = new System.Drawing.Size(100, 20);
        fsExistingEXE.ControlName = "fsExistingEXE";
        fsExistingEXE.Size = new System.Drawing.Size(393, 23);
        fsExistingEXE.TabIndex = 12;

        connectionTestTimer.Enabled = true;
        connectionTestTimer.Tick += new System.EventHandler(FinishConnectionTest);

        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        ClientSize = new System.Drawing.Size(521, 254);
        Controls.Add(fsExistingEXE);
        Controls.Add(lblExistingEXE);
        Controls.Add(fsInstDir);
        Controls.Add(lblInstDir);
        Controls.Add(rbUseExisting);
        Controls.Add(rbInstallNew);
        Controls.Add(lblError);
        Controls.Add(lblHeading);
        Controls.Add(pbIcon);
        MinimumSize = new System.Drawing.Size(537, 292);
        Name = "XMingInstallForm";
        Text = "Missing X Server for Windows";
        Controls.SetChildIndex(pbIcon, 0);
        Controls.SetChildIndex(lblHeading, 0);
        Controls.SetChildIndex(lblError, 0);
        Controls.SetChildIndex(rbInstallNew, 0);
        Controls.SetChildIndex(rbUseExisting, 0);
        Controls.SetChildIndex(lblInstDir, 0);
        Controls.SetChildIndex(fsInstDir, 0);
        Controls.SetChildIndex(lblExistingEXE, 0);
        Controls.SetChildIndex(fsExistingEXE, 0);
        ((System.ComponentModel.ISupportInitialize)pbIcon).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
