/*
 * A tool window that shows a device's logcat stream in a virtual-mode list view, with filters for
 * level, process and text. Lines arrive through OnTextReceived on the connection's thread and are
 * parsed by regex into LogEntry records, which are appended to LogList. The entries that pass
 * CheckLine also go into FilteredLogList, and only that list backs the view. Both lists are
 * guarded by FilteredLogListLock, and view updates are posted to the UI thread with BeginInvoke.
 * Once ten matching lines have arrived, per-line refreshing stops and the timer refreshes once per
 * tick. Any filter change rebuilds FilteredLogList from LogList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MeldeTia;
using System.Threading;
using VisualGDB.Backend;
using System.Text;

/// <summary>
/// Control showing the ADB LogCat output
/// </summary>
public class LogcatControl : CodeToolWindow, ControllerBase
{
    /// <summary>
    /// Owned by this control: replacing it through Session, and disposing the control, both dispose
    /// the held session.
    /// </summary>
    protected DeviceSession session;
    /// <summary>
    /// Active ADB session
    /// </summary>
    public DeviceSession Session
    {
        get { return session; }
        set
        {
            // The previous session is disposed before the new one is stored.
            if (session != null)
                session.Dispose();
            session = value;
        }
    }

    internal AdbCommand.DeviceInfo device;
    /// <summary>
    /// Set the current device; changing it clears the list
    /// </summary>
    internal AdbCommand.DeviceInfo Device
    {
        get { return device; }
        set
        {
            device = value;
            // Clears both lists through the clear handler, because entries from the previous
            // device no longer apply. The title changes only when the new device is not null.
            tsbClear_Click(null, null);
            if (device != null)
                Text = "LogCat: " + device.Name;
        }
    }

    /// <summary>
    /// PIDs used by the "Current app only" mode; null or empty disables PID filtering.
    /// </summary>
    protected HashSet<int> processIds;

    private List<AdbCommand.LogEntry> LogList;
    private List<AdbCommand.LogEntry> FilteredLogList;
    /// <summary>
    /// Entries whose Level cast to int is below this index are hidden; the combo lists verbose
    /// through assert at indices 0 to 5.
    /// </summary>
    private int m_InitialLogLevelIndex;
    /// <summary>
    /// True while "Current app only" (index 0) is selected.
    /// </summary>
    private bool tscbCurrent_Changing;
    private SerializableRegex m_LineParse;
    /// <summary>
    /// Matching lines counted since the last timer reset; at 10 the control switches to
    /// timer-driven refreshes.
    /// </summary>
    private int m_LinesInBatch;
    /// <summary>
    /// Set when a batch is pending; the timer clears it and refreshes the view.
    /// </summary>
    private bool m_AutoRefresh;
    /// <summary>
    /// Text filter, matched without regard to case against the message or the tag.
    /// </summary>
    private string m_Condition;

    private IContainer components;
    private FlickerFreeListView lvLog;
    private ColumnHeader chLevel;
    private ColumnHeader chPID;
    private ColumnHeader chTag;
    private ColumnHeader chText;
    private ColumnHeader chTime;
    private ColumnHeader chTID;
    private ContextMenuStrip contextMenuStrip1;
    private ToolStripMenuItem searchInGoogleToolStripMenuItem;
    private ToolStrip tsActions;
    private ToolStripButton tsbChangeDevice;
    private ToolStripButton tsbClear;
    private ToolStripComboBox tscbLevelFilter;
    private ToolStripComboBox tscbCurrent;
    private ToolStripButton tsbScrollLock;
    private System.Windows.Forms.Timer tmrUpdateTimer;
    private ToolStripButton tsbDelete;
    private ToolStripMenuItem copyToolStripMenuItem;
    private ToolStripButton tsbSave;
    private ToolStripLabel toolStripLabel1;
    private ToolStripTextBox txtFilter;
    private ToolStripButton tsbtnRestartLog;

    /// <summary>
    /// Guards LogList, FilteredLogList and the VirtualListSize updates that must stay in step with
    /// them.
    /// </summary>
    object FilteredLogListLock = new object();

    public LogcatControl()
    {
        InitializeComponent();

        m_LineParse = RegularExpressionCollection.Instance.Android.LogcatLine;
        LogList = new List<AdbCommand.LogEntry>();
        FilteredLogList = new List<AdbCommand.LogEntry>();
        // Setting these indices raises the change handlers, which refilter the still-empty lists;
        // index 1 is "All".
        tscbLevelFilter.SelectedIndex = 0;
        tscbCurrent.SelectedIndex = 1;
        FormBase.TweakToolStrip(tsActions, true);
    }

    /// <summary>
    /// Called on the connection's thread. Lines that do not match the logcat pattern are dropped.
    /// </summary>
    protected void AddLine(string _line)
    {
        if (string.IsNullOrEmpty(_line))
            return;

        // Groups 1 and 2 form the time, 3 the PID, 4 the TID, 5 the level, 6 the tag and 7 the
        // message.
        RegexMatch m = m_LineParse.Match(_line);

        if (m.Success)
        {
            AdbCommand.LogEntry l = new AdbCommand.LogEntry();
            l.Level = AdbCommand.ParseLogLevel(m.Groups[5].Value);
            l.Tag = m.Groups[6].Value;
            l.PID = m.Groups[3].Value;
            l.Message = m.Groups[7].Value;
            l.TID = m.Groups[4].Value;
            l.Time = m.Groups[1].Value + " " + m.Groups[2].Value;

            lock (FilteredLogListLock)
            {
                // Every parsed entry is kept, so that a later filter change can show it again.
                LogList.Add(l);

                if (CheckLine(l))
                {
                    FilteredLogList.Add(l);
                    ++m_LinesInBatch;
                    if (m_LinesInBatch >= 10)
                    {
                        m_AutoRefresh = true;
                        return;
                    }
                    RefreshListView();
                }
            }
        }
    }

    /// <summary>
    /// On a non-UI thread it only posts itself. On the UI thread it syncs the view size to
    /// FilteredLogList and scrolls to the last row, unless a batch is pending or scroll lock is on.
    /// </summary>
    protected void RefreshListView()
    {
        if (lvLog.InvokeRequired)
        {
            this.BeginInvoke(new ThreadStart(RefreshListView));
            return;
        }

        lock (FilteredLogListLock)
        {
            lvLog.VirtualListSize = FilteredLogList.Count;
            if (!m_AutoRefresh && !tsbScrollLock.Checked && lvLog.VirtualListSize > 0)
                lvLog.EnsureVisible(lvLog.VirtualListSize - 1);
        }
    }

    /// <summary>
    /// Runs on the UI thread. A non-empty set shows the mode selector and selects "Current app
    /// only"; null or empty hides it and selects "All". Before the handle exists, only the set is
    /// stored.
    /// </summary>
    public void SetPidFilter(HashSet<int> ProcessIds)
    {
        if (tsActions.InvokeRequired)
        {
            BeginInvoke(new ThreadStart( delegate() { SetPidFilter(ProcessIds); }));
            return;
        }

        processIds = ProcessIds;
        if (IsHandleCreated)
        {
            if ((processIds?.Count ?? 0) > 0)
            {
                tscbCurrent.Visible = true;
                tscbCurrent.SelectedIndex = 0;
            }
            else
            {
                tscbCurrent.Visible = false;
                tscbCurrent.SelectedIndex = 1;
            }
        }
    }

    /// <summary>
    /// Subitem order matches the columns: level, time, PID, TID, tag, text.
    /// </summary>
    private static ListViewItem GetListItem(AdbCommand.LogEntry logLine)
    {
        ListViewItem lvi = new ListViewItem(AdbCommand.FormatLogLevel(logLine.Level));
        lvi.ForeColor = AdbCommand.GetLogLineColor(logLine.Level);

        lvi.SubItems.Add(logLine.Time);
        lvi.SubItems.Add(logLine.PID);
        lvi.SubItems.Add(logLine.TID);
        lvi.SubItems.Add(logLine.Tag);
        lvi.SubItems.Add(logLine.Message);
        return lvi;
    }

    public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
    {
        AddLine(line);
    }

    public void OnPipeClosed(IConnection connection, int? exitCode)
    {
    }

    private void tsbClear_Click(object sender, EventArgs e)
    {
        lock (FilteredLogListLock)
        {
            LogList.Clear();
            FilteredLogList.Clear();
        }
        RefreshListView();
    }

    private void tscbLevelFilter_SelectedIndexChanged(object sender, EventArgs e)
    {
        m_InitialLogLevelIndex = tscbLevelFilter.SelectedIndex;
        RefilterLog();
    }

    /// <summary>
    /// Requested by the virtual list for each row it draws. Indices outside the current filtered
    /// list leave e.Item unset.
    /// </summary>
    private void lvLog_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
    {
        lock (FilteredLogListLock)
        {
            if (FilteredLogList == null || e.ItemIndex < 0 || e.ItemIndex >= FilteredLogList.Count)
                return;
            AdbCommand.LogEntry l = FilteredLogList[e.ItemIndex];

            ListViewItem lvi = GetListItem(l);
            if (lvi != null)
                e.Item = lvi;
            else
                e.Item = new ListViewItem();
        }
    }

    private void tsbChangeDevice_Click(object sender, EventArgs e)
    {
        try { DeviceActions.SelectDevice(this); }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// An entry is shown only if it passes the level, PID and text filters in that order.
    /// </summary>
    private bool CheckLine(AdbCommand.LogEntry line)
    {
        //Log Level filter
        if ((int)line.Level < m_InitialLogLevelIndex)
            return false;

        //Process ID filter
        HashSet<int> h = processIds;
        int PID;
        // PID filtering applies only in "Current app only" mode with a non-empty set; a PID that
        // is not numeric is rejected. E.g. with set {1234}, PID "1234" passes and "5678" fails.
        if (tscbCurrent_Changing && h != null && h.Count > 0)
        {
            if (!int.TryParse(line.PID, out PID))
                return false;
            if (!h.Contains(PID))
                return false;
        }

        //Text filter, Search in message and in Tag
        string t = m_Condition;
        // Passes if the text occurs in either the message or the tag, ignoring case; a null field
        // counts as no match. E.g. "act" matches tag "ActivityManager".
        if (!string.IsNullOrEmpty(t))
            if ((line.Message?.IndexOf(t, StringComparison.InvariantCultureIgnoreCase) ?? -1) == -1)
                if ((line.Tag?.IndexOf(t, StringComparison.InvariantCultureIgnoreCase) ?? -1) == -1)
                    return false;
        return true;
    }

    private void tscbCurrent_SelectedIndexChanged(object sender, EventArgs e)
    {
        tscbCurrent_Changing = tscbCurrent.SelectedIndex == 0;
        RefilterLog();
    }

    private void RefilterLog()
    {
        lock (FilteredLogListLock)
        {
            // Zeroed first, so the view asks for no rows while the list is being rebuilt.
            lvLog.VirtualListSize = 0;
            FilteredLogList.Clear();
            foreach (AdbCommand.LogEntry l in LogList)
                if (CheckLine(l))
                    FilteredLogList.Add(l);
        }
        RefreshListView();
    }

    /// <summary>
    /// Wired to the "Search in Google" menu item. It opens a web search for the URL-encoded message
    /// of the first selected row, and any failure is ignored.
    /// </summary>
    private void tsbDelete_Click(object sender, EventArgs e)
    {
        if (lvLog.SelectedIndices.Count == 0)
            return;
        int i = lvLog.SelectedIndices[0];

        try
        {
            lock (FilteredLogListLock)
            {
                if (i < FilteredLogList.Count)
                    System.Diagnostics.Process.Start(string.Format("http://google.com/search?q={0}", System.Web.HttpUtility.UrlEncode(FilteredLogList[i].Message)));
            }
        }
        catch { }
    }

    /// <summary>
    /// Ends a pending batch: it resets the counter and clears the flag before refreshing, so the
    /// refresh also scrolls.
    /// </summary>
    private void tmrUpdateTimer_Tick(object sender, EventArgs e)
    {
        if (m_AutoRefresh)
        {
            m_LinesInBatch = 0;
            m_AutoRefresh = false;
            RefreshListView();
        }
    }

    /// <summary>
    /// Wired to the toolbar delete button. It clears the device's log, then the local lists; if
    /// ClearLogcat throws, the local lists stay.
    /// </summary>
    private void tsbDelete_Click_1(object sender, EventArgs e)
    {
        try
        {
            DeviceActions.ClearLogcat(device);
            tsbClear_Click(sender, e);
        }
        catch (Exception exc)
        {
            MessageDialogs.HandleException(exc);
        }
    }

    public override void OnDeferredAction()
    {
        base.OnDeferredAction();
        // Clears the PID filter, so the view falls back to "All".
        SetPidFilter(null);
    }

    private void copyToolStripMenuItem_Click(object sender, EventArgs e)
    {
        StringBuilder b = new StringBuilder();
        lock (FilteredLogListLock)
        {
            // In virtual mode these are indices into FilteredLogList; each is bounds-checked
            // against its current count.
            foreach (int i in lvLog.SelectedIndices)
            {
                if (i < FilteredLogList.Count)
                {
                    AdbCommand.LogEntry l = FilteredLogList[i];
                    // Same space-separated layout as Save; the level is not written.
                    string line = string.Format("{0} {1} {2} {3} {4}", l.Time, l.PID, l.TID, l.Tag, l.Message);
                    b.AppendLine(line);
                }
            }
        }
        ClipboardHelper.SetText(Handle, b.ToString());
    }

    private void tsbSave_Click(object sender, EventArgs e)
    {
        SaveFileDialog sfd = new SaveFileDialog();
        sfd.CheckPathExists = true;
        sfd.DefaultExt = "log";
        sfd.Filter = " Log Files (*.log)|*.log|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";

        if (sfd.ShowDialog() == DialogResult.OK)
        {
            // Entries are formatted under the lock, and the file is written after the lock is
            // released.
            StringBuilder b = new StringBuilder();
            lock (FilteredLogListLock)
            {
                foreach (AdbCommand.LogEntry l in FilteredLogList)
                {
                    string line = string.Format("{0} {1} {2} {3} {4}", l.Time, l.PID, l.TID, l.Tag, l.Message);
                    b.AppendLine(line);
                }
            }
            try
            {
                File.WriteAllText(sfd.FileName, b.ToString());
            }
            catch (Exception ex)
            {
                MessageDialogs.ShowError(ex.Message);
            }
        }
    }

    private void txtFilter_TextChanged(object sender, EventArgs e)
    {
        m_Condition = txtFilter.Text;
        RefilterLog();
    }

    private void tsbtnRestartLog_Click(object sender, EventArgs e)
    {
        try
        {
            // Only a LogcatSession can be restarted; any other session type, or none, is reported
            // as "No session active".
            AdbCommand.LogcatSession session = this.session as AdbCommand.LogcatSession;
            if (session == null)
                throw new Exception("No session active");
            // The field is cleared while the sessions are swapped. The new session is built from
            // the old one before the old one is disposed, and the monitor starts only after the
            // new session is stored.
            this.session = null;
            AdbCommand.LogcatSession newSession = session.UpgradeSessionType(this);
            session.Dispose();
            this.session = newSession;

            lock (FilteredLogListLock)
            {
                LogList.Clear();
                FilteredLogList.Clear();
                RefreshListView();
            }

            newSession.StartLogCatMonitor();
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Disposes the designer components and the session this control owns.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        if (session != null)
        {
            session.Dispose();
            session = null;
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(LogcatControl));
        this.lvLog = new FlickerFreeListView();
        this.chLevel = new ColumnHeader();
        this.chTime = new ColumnHeader();
        this.chPID = new ColumnHeader();
        this.chTID = new ColumnHeader();
        this.chTag = new ColumnHeader();
        this.chText = new ColumnHeader();
        this.contextMenuStrip1 = new ContextMenuStrip(this.components);
        this.searchInGoogleToolStripMenuItem = new ToolStripMenuItem();
        this.copyToolStripMenuItem = new ToolStripMenuItem();
        this.tsActions = new ToolStrip();
        this.tsbChangeDevice = new ToolStripButton();
        this.tscbLevelFilter = new ToolStripComboBox();
        this.tscbCurrent = new ToolStripComboBox();
        this.tsbClear = new ToolStripButton();
        this.tsbDelete = new ToolStripButton();
        this.tsbScrollLock = new ToolStripButton();
        this.tsbSave = new ToolStripButton();
        this.tsbtnRestartLog = new ToolStripButton();
        this.toolStripLabel1 = new ToolStripLabel();
        this.txtFilter = new ToolStripTextBox();
        this.tmrUpdateTimer = new System.Windows.Forms.Timer(this.components);
        this.contextMenuStrip1.SuspendLayout();
        this.tsActions.SuspendLayout();
        this.SuspendLayout();
        // 
        // lvLog
        // 
        this.lvLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.lvLog.Columns.AddRange(new ColumnHeader[] { this.chLevel, this.chTime, this.chPID, this.chTID, this.chTag, this.chText });
        this.lvLog.ContextMenuStrip = this.contextMenuStrip1;
        this.lvLog.FullRowSelect = true;
        this.lvLog.GridLines = true;
        this.lvLog.Location = new Point(3, 28);
        this.lvLog.Name = "lvLog";
        this.lvLog.Size = new Size(694, 249);
        this.lvLog.TabIndex = 1;
        this.lvLog.UseCompatibleStateImageBehavior = false;
        this.lvLog.View = View.Details;
        this.lvLog.VirtualMode = true;
        this.lvLog.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(this.lvLog_RetrieveVirtualItem);
        // 
        // chLevel
        // 
        this.chLevel.Text = "Level";
        this.chLevel.Width = 38;
        // 
        // chTime
        // 
        this.chTime.Text = "Time";
        this.chTime.Width = 95;
        // 
        // chPID
        // 
        this.chPID.Text = "PID";
        this.chPID.Width = 30;
        // 
        // chTID
        // 
        this.chTID.Text = "TID";
        this.chTID.Width = 30;
        // 
        // chTag
        // 
        this.chTag.Text = "Tag";
        this.chTag.Width = 99;
        // 
        // chText
        // 
        this.chText.Text = "Text";
        this.chText.Width = 392;
        // 
        // contextMenuStrip1
        // 
        this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.searchInGoogleToolStripMenuItem, this.copyToolStripMenuItem });
        this.contextMenuStrip1.Name = "contextMenuStrip1";
        this.contextMenuStrip1.Size = new Size(164, 48);
        // 
        // searchInGoogleToolStripMenuItem
        // 
        this.searchInGoogleToolStripMenuItem.Name = "searchInGoogleToolStripMenuItem";
        this.searchInGoogleToolStripMenuItem.Size = new Size(163, 22);
        this.searchInGoogleToolStripMenuItem.Text = "Search in Google";
        this.searchInGoogleToolStripMenuItem.Click += new EventHandler(this.tsbDelete_Click);
        // 
        // copyToolStripMenuItem
        // 
        this.copyToolStripMenuItem.Image = (Image)resources.GetObject("copyToolStripMenuItem.Image");
        this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
        this.copyToolStripMenuItem.Size = new Size(163, 22);
        this.copyToolStripMenuItem.Text = "Copy selection";
        this.copyToolStripMenuItem.Click += new EventHandler(this.copyToolStripMenuItem_Click);
        // 
        // tsActions
        // 
        this.tsActions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.tsActions.AutoSize = false;
        this.tsActions.Dock = DockStyle.None;
        this.tsActions.Items.AddRange(new ToolStripItem[] { this.tsbChangeDevice, this.tscbLevelFilter, this.tscbCurrent, this.tsbClear, this.tsbDelete, this.tsbScrollLock, this.tsbSave, this.tsbtnRestartLog, this.toolStripLabel1, this.txtFilter });
        this.tsActions.Location = new Point(0, 0);
        this.tsActions.Name = "tsActions";
        this.tsActions.Size = new Size(700, 27);
        this.tsActions.TabIndex = 4;
        this.tsActions.Text = "toolStrip1";
        // 
        // tsbChangeDevice
        // 
        this.tsbChangeDevice.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbChangeDevice.Image = (Image)resources.GetObject("tsbChangeDevice.Image");
        this.tsbChangeDevice.ImageTransparentColor = Color.Magenta;
        this.tsbChangeDevice.Name = "tsbChangeDevice";
        this.tsbChangeDevice.Size = new Size(23, 24);
        this.tsbChangeDevice.Text = "Change Device";
        this.tsbChangeDevice.Click += new EventHandler(this.tsbChangeDevice_Click);
        // 
        // tscbLevelFilter
        // 
        this.tscbLevelFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        this.tscbLevelFilter.Items.AddRange(new object[] { "verbose", "debug", "info", "warn", "error", "assert" });
        this.tscbLevelFilter.Name = "tscbLevelFilter";
        this.tscbLevelFilter.Size = new Size(121, 27);
        this.tscbLevelFilter.SelectedIndexChanged += new EventHandler(this.tscbLevelFilter_SelectedIndexChanged);
        // 
        // tscbCurrent
        // 
        this.tscbCurrent.DropDownStyle = ComboBoxStyle.DropDownList;
        this.tscbCurrent.Items.AddRange(new object[] { "Current app only", "All" });
        this.tscbCurrent.Name = "tscbCurrent";
        this.tscbCurrent.Size = new Size(121, 27);
        this.tscbCurrent.Visible = false;
        this.tscbCurrent.SelectedIndexChanged += new EventHandler(this.tscbCurrent_SelectedIndexChanged);
        // 
        // tsbClear
        // 
        this.tsbClear.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbClear.Image = (Image)resources.GetObject("tsbClear.Image");
        this.tsbClear.ImageTransparentColor = Color.Magenta;
        this.tsbClear.Name = "tsbClear";
        this.tsbClear.Size = new Size(23, 24);
        this.tsbClear.Text = "Clear list";
        this.tsbClear.Click += new EventHandler(this.tsbClear_Click);
        // 
        // tsbDelete
        // 
        this.tsbDelete.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbDelete.Image = (Image)resources.GetObject("tsbDelete.Image");
        this.tsbDelete.ImageTransparentColor = Color.Magenta;
        this.tsbDelete.Name = "tsbDelete";
        this.tsbDelete.Size = new Size(23, 24);
        this.tsbDelete.Text = "Clear list and delete it from device";
        this.tsbDelete.Click += new EventHandler(this.tsbDelete_Click_1);
        // 
        // tsbScrollLock
        // 
        this.tsbScrollLock.CheckOnClick = true;
        this.tsbScrollLock.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbScrollLock.Image = (Image)resources.GetObject("tsbScrollLock.Image");
        this.tsbScrollLock.ImageTransparentColor = Color.Magenta;
        this.tsbScrollLock.Name = "tsbScrollLock";
        this.tsbScrollLock.Size = new Size(23, 24);
        this.tsbScrollLock.Text = "Disable auto-scrolling";
        // 
        // tsbSave
        // 
        this.tsbSave.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbSave.Image = (Image)resources.GetObject("tsbSave.Image");
        this.tsbSave.ImageTransparentColor = Color.Magenta;
        this.tsbSave.Name = "tsbSave";
        this.tsbSave.Size = new Size(23, 24);
        this.tsbSave.Text = "Save filtered list to file";
        this.tsbSave.Click += new EventHandler(this.tsbSave_Click);
        // 
        // tsbtnRestartLog
        // 
        this.tsbtnRestartLog.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbtnRestartLog.Image = (Image)resources.GetObject("tsbtnRestartLog.Image");
        this.tsbtnRestartLog.ImageTransparentColor = Color.Magenta;
        this.tsbtnRestartLog.Name = "tsbtnRestartLog";
        this.tsbtnRestartLog.Size = new Size(23, 24);
        this.tsbtnRestartLog.Text = "Restart logcat";
        this.tsbtnRestartLog.Click += new EventHandler(this.tsbtnRestartLog_Click);
        // 
        // toolStripLabel1
        // 
        this.toolStripLabel1.Name = "toolStripLabel1";
        this.toolStripLabel1.Size = new Size(36, 24);
        this.toolStripLabel1.Text = "Filter:";
        // 
        // txtFilter
        // 
        this.txtFilter.Name = "txtFilter";
        this.txtFilter.Size = new Size(100, 27);
        this.txtFilter.TextChanged += new EventHandler(this.txtFilter_TextChanged);
        // 
        // tmrUpdateTimer
        // 
        this.tmrUpdateTimer.Enabled = true;
        this.tmrUpdateTimer.Tick += new EventHandler(this.tmrUpdateTimer_Tick);
        // 
        // LogcatControl
        // 
        this.Controls.Add(this.lvLog);
        this.Controls.Add(this.tsActions);
        this.MinimumSize = new Size(300, 85);
        this.Name = "LogCatToolControl";
        this.Size = new Size(700, 280);
        Text = "LogCat";
        this.contextMenuStrip1.ResumeLayout(false);
        this.tsActions.ResumeLayout(false);
        this.tsActions.PerformLayout();
        this.ResumeLayout(false);
    }
}
