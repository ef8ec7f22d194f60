/*
 * Provides two modal Windows Forms dialogs and an on-disk cache used for Android debugging.
 * ApkSelectForm lists candidate APK paths, lets the user browse for more, and returns the chosen
 * full path or null. ResumeAppForm polls a JavaDebugPortManager on a timer, mirrors its output,
 * and closes once a debug port appears or the process exits. DeviceCache keeps one directory per
 * device under the local application data folder. An XML summary there records downloaded files
 * and per-toolchain results; it is reloaded whenever its write time differs from the last one
 * seen, and rewritten after every update.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using System.CodeDom.Compiler;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Debugging;

public class ApkSelectForm : FormBase
{
    private System.ComponentModel.IContainer components = null;
    private Label label1;
    private Label label2;
    private ListBox listBox1;
    private Button button1;
    private Button button2;
    private Button button3;
    private OpenFileDialog openFileDialog1;

    ApkSelectForm()
    {
        InitializeComponent();
        ControlLayout.ApplyProductName(new Control[] { label1 });
    }

    /// <summary>
    /// Each path is wrapped in an ApkItem, so the list shows only the file name while keeping the
    /// full path. Returns null on Cancel, or if the dialog closes with OK and nothing selected.
    /// </summary>
    internal static string SelectApk(List<string> allFileNames)
    {
        ApkSelectForm frm = new ApkSelectForm();

        foreach (var name in allFileNames)
            frm.listBox1.Items.Add(new ApkItem() { FilePath = name });

        if (frm.ShowDialog() != DialogResult.OK)
            return null;
        else
        {
            var item = frm.listBox1.SelectedItem as ApkItem;
            if (item == null)
                return null;
            return item.FilePath;
        }
    }

    /// <summary>
    /// OK button handler. It refuses to close while nothing is selected, so an OK result normally
    /// comes with a selection.
    /// </summary>
    private void HandleClick(object sender, EventArgs e)
    {
        if (listBox1.SelectedItem == null)
        {
            MessageDialogs.ShowError("No APK file selected!");
            return;
        }

        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// ToString supplies the ListBox text. For example, C:\out\bin\app-debug.apk is shown as
    /// app-debug.apk.
    /// </summary>
    class ApkItem
    {
        public string FilePath;
        public override string ToString()
        {
            return Path.GetFileName(FilePath);
        }
    }

    /// <summary>
    /// A browsed file is appended to the list but not selected, so the user still has to pick an
    /// entry before OK is accepted.
    /// </summary>
    private void button3_Click(object sender, EventArgs e)
    {
        if (openFileDialog1.ShowDialog() == DialogResult.OK)
        {
            listBox1.Items.Add(new ApkItem() { FilePath = openFileDialog1.FileName });
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        label1 = new Label();
        label2 = new Label();
        listBox1 = new ListBox();
        button1 = new Button();
        button2 = new Button();
        button3 = new Button();
        openFileDialog1 = new OpenFileDialog();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(12, 9);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(297, 13);
        label1.TabIndex = 0;
        label1.Text = "{ProductName} has found multiple APK files in the binary directory.";
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(12, 34);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(194, 13);
        label2.TabIndex = 0;
        label2.Text = "Please select the file you want to install:";
        // 
        // listBox1
        // 
        listBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        listBox1.FormattingEnabled = true;
        listBox1.Location = new System.Drawing.Point(12, 51);
        listBox1.Name = "listBox1";
        listBox1.Size = new System.Drawing.Size(440, 69);
        listBox1.TabIndex = 1;
        // 
        // button1
        // 
        button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        button1.Location = new System.Drawing.Point(296, 127);
        button1.Name = "button1";
        button1.Size = new System.Drawing.Size(75, 23);
        button1.TabIndex = 2;
        button1.Text = "OK";
        button1.UseVisualStyleBackColor = true;
        button1.Click += new EventHandler(HandleClick);
        // 
        // button2
        // 
        button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        button2.DialogResult = DialogResult.Cancel;
        button2.Location = new System.Drawing.Point(377, 127);
        button2.Name = "button2";
        button2.Size = new System.Drawing.Size(75, 23);
        button2.TabIndex = 3;
        button2.Text = "Cancel";
        button2.UseVisualStyleBackColor = true;
        // 
        // button3
        // 
        button3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        button3.Location = new System.Drawing.Point(12, 127);
        button3.Name = "button3";
        button3.Size = new System.Drawing.Size(75, 23);
        button3.TabIndex = 4;
        button3.Text = "Browse...";
        button3.UseVisualStyleBackColor = true;
        button3.Click += new EventHandler(button3_Click);
        // 
        // openFileDialog1
        // 
        openFileDialog1.DefaultExt = "apk";
        openFileDialog1.Filter = "APK files (*.apk)|*.apk|All files (*.*)|*.*";
        // 
        // ApkSelectForm
        // 
        AcceptButton = button1;
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        CancelButton = button2;
        ClientSize = new System.Drawing.Size(464, 162);
        Controls.Add(button3);
        Controls.Add(button2);
        Controls.Add(button1);
        Controls.Add(listBox1);
        Controls.Add(label2);
        Controls.Add(label1);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(340, 160);
        Name = "APKSelectForm";
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Multiple APK Files Found";
        ResumeLayout(false);
        PerformLayout();
    }
}

internal class ResumeAppForm : FormBase
{
    JavaDebugPortManager results;

    private System.ComponentModel.IContainer components = null;
    private Label label1;
    private Label label2;
    private LinkLabel linkLabel1;
    private Button button1;
    private ProgressBar progressBar1;
    private TextBox textBox1;
    private System.Windows.Forms.Timer timer1;
    private Button btnCancel;

    ResumeAppForm(JavaDebugPortManager results)
    {
        InitializeComponent();

        ControlLayout.ApplyProductName(new Control[] { label1 });

        this.results = results;
    }

    void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start("http://support.example/KB/?ProblemID=appstartup");
    }

    /// <summary>
    /// Holds the output last shown, so the text box is rewritten only when the output actually
    /// changes.
    /// </summary>
    string lastDump;
    /// <summary>
    /// A nonzero Port is checked before IsExited. If both are true on the same tick, the dialog
    /// closes with OK; setting DialogResult is what closes the modal form.
    /// </summary>
    void timer1_Tick(object sender, EventArgs e)
    {
        string s = results.Output;

        if (s != lastDump)
            textBox1.Text = lastDump = s;

        if (results.Port != 0)
        {
            DialogResult = DialogResult.OK;
            return;
        }

        if (results.IsExited)
            DialogResult = DialogResult.Cancel;

    }

    void button1_Click(object sender, EventArgs e)
    {
        button1.Visible = false;
        textBox1.Visible = true;
    }

    /// <summary>
    /// Blocks until the timer closes the dialog or the user cancels. Success is read from Port
    /// rather than from the dialog result, so a port that is set by the time ShowDialog returns
    /// counts even after Cancel.
    /// </summary>
    public static bool ShowAndWait(JavaDebugPortManager results)
    {
        new ResumeAppForm(results).ShowDialog();
        return results.Port != 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        label1 = new Label();
        label2 = new Label();
        linkLabel1 = new LinkLabel();
        button1 = new Button();
        progressBar1 = new ProgressBar();
        textBox1 = new TextBox();
        timer1 = new System.Windows.Forms.Timer(components);
        btnCancel = new Button();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(12, 9);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(240, 13);
        label1.TabIndex = 0;
        label1.Text = "{ProductName} is trying to resume your Android app....";
        // 
        // label2
        // 
        label2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)0);
        label2.Location = new System.Drawing.Point(12, 28);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(537, 20);
        label2.TabIndex = 0;
        label2.Text = "Querying debug port for your app...";
        label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // linkLabel1
        // 
        linkLabel1.AutoSize = true;
        linkLabel1.Location = new System.Drawing.Point(12, 77);
        linkLabel1.Name = "linkLabel1";
        linkLabel1.Size = new System.Drawing.Size(326, 13);
        linkLabel1.TabIndex = 1;
        linkLabel1.TabStop = true;
        linkLabel1.Text = "If resuming takes too long, click here to open troubleshooting guide.";
        linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel1_LinkClicked);
        // 
        // button1
        // 
        button1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        button1.Location = new System.Drawing.Point(392, 80);
        button1.Name = "button1";
        button1.Size = new System.Drawing.Size(157, 23);
        button1.TabIndex = 2;
        button1.Text = "Show process dump";
        button1.UseVisualStyleBackColor = true;
        button1.Click += new EventHandler(button1_Click);
        // 
        // progressBar1
        // 
        progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        progressBar1.Location = new System.Drawing.Point(12, 51);
        progressBar1.Name = "progressBar1";
        progressBar1.Size = new System.Drawing.Size(537, 23);
        progressBar1.Style = ProgressBarStyle.Marquee;
        progressBar1.TabIndex = 4;
        // 
        // textBox1
        // 
        textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        textBox1.Font = new System.Drawing.Font("Courier New", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
        textBox1.Location = new System.Drawing.Point(12, 93);
        textBox1.Multiline = true;
        textBox1.Name = "textBox1";
        textBox1.ReadOnly = true;
        textBox1.ScrollBars = ScrollBars.Both;
        textBox1.Size = new System.Drawing.Size(537, 128);
        textBox1.TabIndex = 5;
        textBox1.Visible = false;
        // 
        // timer1
        // 
        timer1.Enabled = true;
        timer1.Tick += new EventHandler(timer1_Tick);
        // 
        // btnCancel
        // 
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new System.Drawing.Point(474, 226);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new System.Drawing.Size(75, 23);
        btnCancel.TabIndex = 6;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = true;
        // 
        // ResumeAppForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        CancelButton = btnCancel;
        ClientSize = new System.Drawing.Size(561, 262);
        Controls.Add(btnCancel);
        Controls.Add(textBox1);
        Controls.Add(progressBar1);
        Controls.Add(button1);
        Controls.Add(linkLabel1);
        Controls.Add(label2);
        Controls.Add(label1);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(577, 200);
        Name = "AppLocatorForm";
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Resuming Android App...";
        ResumeLayout(false);
        PerformLayout();
    }
}

public class DeviceCache
{
    /// <summary>
    /// Serialized to summary.xml. ModificationTime is excluded from the XML and set from the file's
    /// write time instead, so later changes made by others can be detected.
    /// </summary>
    public class DeviceData
    {
        public string EABI;
        public string APIVersion;
        public List<ToolchainRecord> ToolchainResults = new List<ToolchainRecord>();
        public List<FileRecord> Files = new List<FileRecord>();
        [XmlIgnore]
        public DateTime ModificationTime = new DateTime();

        public struct ToolchainRecord
        {
            public string ToolchainSuffix;
            public bool SymbolLoadSucceeded;
            public AndroidDebugSubsystemSettings.LinkerWorkaroundMode SuggestedWorkaroundMode;
            public bool LocalVariablesReadable;
            public bool RequiresRunAsFix;
            public string BuildException, DebugException;
            public string BuildLog, DebugLog;
            public DateTime Timestamp;

            /// <summary>
            /// The lookups return a default struct when nothing matches, and its suffix is null.
            /// Valid therefore tells a missing record apart from a stored one.
            /// </summary>
            [XmlIgnore]
            public bool Valid { get { return !string.IsNullOrEmpty(ToolchainSuffix); } }
        }

        public struct FileRecord
        {
            public string FileName;
            public string RemotePath;
            public DateTime Timestamp;
            public int Size;
        }
    }

    string cacheDir;
    readonly string deviceSummaryFile;
    DeviceData info;
    /// <summary>
    /// Everything from the first colon of the ID onward is dropped, so host:5555 uses directory
    /// host. A summary that fails to load, or that was written for a different EABI or API level,
    /// is replaced by an empty one. That empty summary is saved at once.
    /// </summary>
    public DeviceCache(string adbUniqueID, string EABI, string apiLevel)
    {
        int colonPos = adbUniqueID.IndexOf(':');

        if (colonPos >= 0)
            adbUniqueID = adbUniqueID.Substring(0, colonPos);

        string profileDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string cacheBaseDir = Path.Combine(profileDir, "VisualGDB\\AndroidBinaryCache");
        string cacheDir = Path.Combine(cacheBaseDir, adbUniqueID);

        if (!Directory.Exists(cacheDir))
            Directory.CreateDirectory(cacheDir);

        this.cacheDir = cacheDir;

        this.deviceSummaryFile = Path.Combine(this.cacheDir, "summary.xml");
        if (File.Exists(deviceSummaryFile))
        {
            try
            {
                info = BSPEngine.XmlTools.LoadObject<DeviceData>(deviceSummaryFile);
                info.ModificationTime = File.GetLastWriteTime(deviceSummaryFile);
                if (info.EABI != EABI || info.APIVersion != apiLevel)
                    info = null;
            }
            catch
            {
                info = null;
            }
        }

        if (info == null)
        {
            info = new DeviceData() { APIVersion = apiLevel, EABI = EABI };
            Save();
        }
    }

    /// <summary>
    /// The cache file name is the last path segment, so /system/lib/libc.so is stored as libc.so. A
    /// download is skipped only when a record with the same remote path (case-insensitive) exists
    /// and its timestamp and size exactly match the local file.
    /// </summary>
    internal void EnsureDownloaded(string remotePath, AdbCommand device)
    {
        string fileName = remotePath;
        int slashPos = fileName.LastIndexOf('/');
        if (slashPos == -1)
            slashPos = 0;
        else
            slashPos++;

        fileName = fileName.Substring(slashPos);

        string cachedFile = Path.Combine(cacheDir, fileName);

        if (File.Exists(cachedFile))
        {
            Refresh();
            // Refresh first so records written by another instance are seen. A default record has
            // a null FileName, which means not found.
            DeviceData.FileRecord curRecord = CollectionUtilities.FirstWhereOrDefault<DeviceData.FileRecord>(info.Files, (r) => StringComparer.InvariantCultureIgnoreCase.Compare(r.RemotePath, remotePath) == 0, default(DeviceData.FileRecord));

            if (curRecord.FileName != null)
            {
                var info = new FileInfo(cachedFile);
                if (curRecord.Timestamp == info.LastWriteTime && curRecord.Size == info.Length)
                    return;
            }
        }

        HostHelpers.WriteLine("Downloading " + remotePath + " to " + cachedFile + "...");
        device.Download(remotePath, cachedFile, null, null);

        // If Download produced no file, nothing is recorded. The existing entry to replace is
        // found by file name, not by remote path.
        if (File.Exists(cachedFile))
        {
            DeviceData.FileRecord record = new DeviceData.FileRecord() { FileName = fileName, Timestamp = File.GetLastWriteTime(cachedFile), Size = (int)new FileInfo(cachedFile).Length, RemotePath = remotePath };
            int pos = info.Files.FindIndex((r) => StringComparer.InvariantCultureIgnoreCase.Compare(r.FileName, fileName) == 0);
            if (pos == -1)
                info.Files.Add(record);
            else
                info.Files[pos] = record;

            Save();
        }

    }

    /// <summary>
    /// Replaces the record with the same suffix (case-insensitive), or appends one, then writes the
    /// summary.
    /// </summary>
    public void SaveToolchainRecord(DeviceData.ToolchainRecord toolchain)
    {
        int pos = info.ToolchainResults.FindIndex((r) => StringComparer.InvariantCultureIgnoreCase.Compare(r.ToolchainSuffix, toolchain.ToolchainSuffix) == 0);
        if (pos != -1)
            info.ToolchainResults[pos] = toolchain;
        else
            info.ToolchainResults.Add(toolchain);

        Save();
    }

    /// <summary>
    /// Refreshes from disk first. Returns a default record when no suffix matches; callers check
    /// Valid.
    /// </summary>
    public DeviceData.ToolchainRecord GetToolchainRecord(string suffix)
    {
        this.Refresh();
        return CollectionUtilities.FirstWhereOrDefault<DeviceData.ToolchainRecord>(info.ToolchainResults, (r) => StringComparer.InvariantCultureIgnoreCase.Compare(r.ToolchainSuffix, suffix) == 0, default(DeviceData.ToolchainRecord));
    }

    /// <summary>
    /// Keeps the write time this save produced, so the next Refresh does not reload the file this
    /// instance just wrote.
    /// </summary>
    void Save()
    {

        XmlTools.SaveObject(info, deviceSummaryFile);
        info.ModificationTime = File.GetLastWriteTime(deviceSummaryFile);

    }

    /// <summary>
    /// Reloads only when the file's write time differs from the last one seen. The reloaded data is
    /// adopted only if EABI and API version still match. Any read or parse error is swallowed and
    /// the in-memory data kept.
    /// </summary>
    void Refresh()
    {
        try
        {
            if (File.Exists(deviceSummaryFile) && File.GetLastWriteTime(deviceSummaryFile) != info.ModificationTime)
            {
                var info = XmlTools.LoadObject<DeviceData>(deviceSummaryFile);
                if (info.EABI == this.info.EABI && info.APIVersion == this.info.APIVersion)
                {
                    this.info = info;
                    this.info.ModificationTime = File.GetLastWriteTime(deviceSummaryFile);
                }
            }
        }
        catch
        {
        }
    }

    public string CacheDirectory { get { return cacheDir; } }

}
