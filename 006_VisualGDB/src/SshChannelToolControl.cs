/*
 * Hosts an interactive SSH shell inside a tool window, plus file and directory transfers over the
 * same connection. The nested ShellSession owns the host connection, the SSH session worker and
 * the current channel, and reports each channel swap back through OnChannelChanged, which rewires
 * channel output into the terminal emulator and toggles the link label, terminal and toolbar.
 * Keystrokes and resize events from the terminal flow back into the channel. Single-file transfers
 * run on a separate thread and report progress through ReportOperationProgress, which marshals to
 * the UI thread and honours a cancel flag. When the remote side opens an X11 channel,
 * OpenX11Channel tries localhost:6000 and otherwise asks the user to locate or start an X server.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB;
using VisualTTY;
using MeldeTia.Tools;

public class SshChannelToolControl : CodeToolWindow
{
    /// <summary>
    /// Connection state for one host, built lazily: the session worker is opened on the first
    /// GetSession call and a shell channel on Open, so constructing it touches no network.
    /// </summary>
    class ShellSession : IDisposable
    {
        public readonly RemoteHostSettings HostSettings;
        readonly SshChannelToolControl parent;
        /// <summary>
        /// Local side of transfers: the saved project file's directory, or the user's desktop when
        /// the project is null or has no saved file name.
        /// </summary>
        public readonly string workingDirectory;

        /// <summary>
        /// Set by SendText and never cleared in this class; once true, Detach leaves the channel
        /// and controller open.
        /// </summary>
        public bool KeepOpen { get; private set; }

        SshConnectionWorker _session;
        string _logFileName;
        TargetController _controller;
        ISshChannel _channel;

        public ShellSession(RemoteHostSettings rs, VisualGDBProjectSettings2 prj, SshChannelToolControl parent)
        {
            this.HostSettings = rs;
            this.parent = parent;
            if (!String.IsNullOrEmpty(prj?.SavedFileName))
                workingDirectory = Path.GetDirectoryName(prj.SavedFileName);
            else
                workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// ConnectShell uses this to reuse the current session instead of replacing it.
        /// </summary>
        public bool MatchesSettings(RemoteHostSettings rs) { return RemoteHostSettings.AreEqual(this.HostSettings, rs); }

        public string DisplayName
        {
            get { return HostHelpers.AppServices.HostConnectionFactory.GetHomeDirectory(HostSettings) + "@" + HostSettings.HostName; }
        }

        /// <summary>
        /// The channel is cleared before the controller; both go through property setters, so the
        /// old objects are disposed and the parent is told the channel is gone.
        /// </summary>
        public void Dispose()
        {
            Channel = null;
            Controller = null;
        }

        /// <summary>
        /// Returns the cached worker if present; otherwise opens the target, throwing when the
        /// factory returns null or the backend yields no worker, and records the log file name,
        /// which may be null. Storing the controller through the property means a later replacement
        /// disposes it.
        /// </summary>
        public SshConnectionWorker GetSession()
        {
            if (_session != null)
                return _session;

            var controller = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(HostSettings, AccessFlags8.None, null) ?? throw new Exception("Failed to connect to target");
            _session = (controller.Backend as IHostConnectionInfo)?.HostName ?? throw new Exception("Failed to obtain the SSH session");
            _logFileName = (controller.Backend as IHostConnectionInfo)?.SshSettings?.FileName;
            Controller = controller;

            // If the worker is disposed, the cache is cleared and the channel closed, so the next
            // GetSession reconnects.
            _session.Disposed += OnSessionDisposed;
            return _session;
        }

        void OnSessionDisposed(object sender, EventArgs e)
        {
            _session = null;
            OnChannelClosed(sender);
        }

        /// <summary>
        /// Runs on the tool window's deferred action; unhooks the Disposed handler and, unless
        /// KeepOpen is set, closes the channel and controller. The cached worker reference itself
        /// is kept.
        /// </summary>
        public void Detach()
        {
            var c = _session;
            if (c != null)
                c.Disposed -= OnSessionDisposed;

            if (!KeepOpen)
            {
                Channel = null;
                Controller = null;
            }
        }

        TargetController Controller
        {
            get { return _controller; }
            // Assigning the instance already held is a no-op, so it is never disposed while still
            // in use; any other assignment disposes the previous controller first.
            set
            {
                if (ReferenceEquals(_controller, value))
                    return;

                _controller?.Dispose();
                _controller = value;
            }
        }

        /// <summary>
        /// Closed can be raised off the UI thread, and clearing Channel updates controls via
        /// OnChannelChanged, so the call is re-posted with BeginInvoke; errors while clearing are
        /// ignored.
        /// </summary>
        void OnChannelClosed(object sender)
        {
            if (parent.InvokeRequired)
            {
                parent.BeginInvoke(new ParameterizedThreadStart(OnChannelClosed), new object[] { sender });
                return;
            }

            try
            {
                Channel = null;
            }
            catch
            {
            }
        }

        ISshChannel Channel
        {
            get { return _channel; }
            // The old channel's Closed handler is removed before it is disposed, so its close
            // event no longer reaches this session; the parent then gets both channels so it can
            // move the DataReceived subscription and reset the view.
            set
            {
                if (ReferenceEquals(_channel, value))
                    return;

                var prevChannel = _channel;
                if (prevChannel != null)
                    prevChannel.Closed -= OnChannelClosed;

                prevChannel?.Dispose();
                _channel = value;

                if (value != null)
                    value.Closed += OnChannelClosed;

                parent.OnChannelChanged(prevChannel, value, _logFileName != null);
            }
        }

        /// <summary>
        /// Opens a channel on demand; if Open failed (it already showed the error) Channel is still
        /// null and the text is dropped. Non-null text is sent as UTF-8 bytes on the input stream;
        /// null text only opens the shell.
        /// </summary>
        public void SendText(TerminalTextRequest request)
        {
            KeepOpen = true;

            if (Channel == null)
                Open();
            if (Channel == null)
                return;

            string text = request.Text;
            if (text != null)
            {
                var data = Encoding.UTF8.GetBytes(text);
                Channel.InputStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Requests an "xterm" terminal; failures are shown to the user instead of propagating, so
        /// callers test Channel afterwards.
        /// </summary>
        public void Open()
        {
            try
            {
                Channel = GetSession().OpenChannel(null, "xterm", SortOrder2.Unsorted);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        public void OpenProjectFolder()
        {
            ConnectionFactory.OpenFileInEditor(_logFileName);
        }

        /// <summary>
        /// No-op without a channel; write errors are swallowed so typing after a dropped connection
        /// does not throw into the terminal control.
        /// </summary>
        public void WriteInput(byte[] data, TerminalEmulatorControl2.DataEventArgs e)
        {
            try
            {
                _channel?.InputStream.Write(data, 0, data.Length);
            }
            catch
            {
            }
        }

        /// <summary>
        /// No-op without a channel; resize failures are ignored.
        /// </summary>
        public void ResizeChannel(int width, int height)
        {
            try
            {
                _channel?.ResizeWindow(width, height, 0, 0);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The wait handle is set either when the base controller signals completion or when any
    /// property change leaves ErrorText non-null, so the wait loop ends on success or on error.
    /// </summary>
    class XServerLauncher : XServerLaunchController
    {
        ManualResetEvent xServerDetected = new ManualResetEvent(false);
        public XServerLauncher(TcpClient socket, IAsyncResult connectResult) : base(socket, connectResult)
        {
            this.PropertyChanged += XServerLauncher_PropertyChanged;
            SignalCompletion += XServerLauncher_SignalCompletion;
        }

        void XServerLauncher_SignalCompletion()
        {
            xServerDetected.Set();
        }

        void XServerLauncher_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.ErrorText != null)
                xServerDetected.Set();
        }

        protected override string InitialCustomXServer
        {
            get { return HostHelpers.AppServices.AppSettings.Common.Tools.XMingLocation; }
        }

        protected override VisualTTY.XServerType InitialXServer
        {
            get { return VisualTTY.XServerType.Custom; }
        }

        /// <summary>
        /// Polls the handle every 100 ms inside a progress task and throws
        /// OperationCanceledException when the task is aborted. Afterwards returns SuccessfulSocket
        /// or throws with ErrorText; any exception, cancellation included, is shown asynchronously
        /// on the UI thread and null is returned.
        /// </summary>
        public static TcpClient WaitForXServer(TcpClient socket, IAsyncResult connectResult)
        {
            var ctl = new XServerLauncher(socket, connectResult);
            ctl.Start();
            try
            {
                HostHelpers.AppServices.ExecuteSafe<int>(task =>
                {
                    while (!ctl.xServerDetected.WaitOne(100))
                    {
                        if (task.IsAborted)
                            throw new OperationCanceledException();
                    }
                    return 0;
                }, "Starting X Server", 300, new string[] { "Starting X Server..." });

                var successfulSocket = ctl.SuccessfulSocket;
                if (successfulSocket == null)
                    throw new Exception(ctl.ErrorText ?? "Failed to connect to X server");

                return successfulSocket;
            }
            catch (Exception ex)
            {
                HostHelpers.TryBeginInvoke(() => MessageDialogs.HandleException(ex), false);
                return null;
            }
        }
    }

    /// <summary>
    /// A new decoder is created for each new channel, so whatever state it keeps starts fresh; null
    /// until the first channel exists.
    /// </summary>
    Utf8Decoder _decoder;
    ShellSession _ssh;
    /// <summary>
    /// Passed by ref to TryGetCurrentDir; cleared on every channel change and used by quick
    /// download as a fallback.
    /// </summary>
    string _lastReadDir;
    /// <summary>
    /// True while a single-file transfer is in progress; FitToolbarContent only resizes the
    /// progress bar then.
    /// </summary>
    bool _controlPreviouslyVisible;
    /// <summary>
    /// Set by the Cancel button, reset at the start of each transfer, and read on the transfer
    /// thread.
    /// </summary>
    bool _cancelRequested;

    IContainer components;
    ToolStrip toolStrip1;
    TerminalEmulatorControl2 terminalEmulatorControl1;
    LinkLabel linkLabel1;
    TerminalPortForwarder terminalPortForwarder1;
    ToolStripLabel toolStripLabel1;
    ToolStripButton btnDownload;
    ToolStripButton btnQuickDownload;
    ToolStripButton btnUpload;
    ToolStripButton btnDownloadDir;
    ToolStripButton btnUploadDir;
    RemoteFileDialogHelper remoteFileDialogHelper1;
    ToolStripProgressBar tssBar;
    ToolStripButton btnCancel;
    ToolStripButton btnCaptureKeys;
    ToolStripButton btnOpenTerminal;

    public SshChannelToolControl()
    {
        InitializeComponent();
        FormBase.ApplyToolStripTheme(toolStrip1, true);
        // The terminal and the toggle button both start from the saved setting so they agree.
        terminalEmulatorControl1.CaptureGlobalKeys = btnCaptureKeys.Checked = HostHelpers.AppServices.AppSettings.Common.SSH.CaptureGlobalKeysInSSHConsole;
    }

    protected override void ApplyVisualSettings(CodeVisualSettings settings)
    {
        base.ApplyVisualSettings(settings);
        if (HostHelpers.AppServices.AppSettings.Common.GUI.UseBlackWhiteConsoleColorScheme)
        {
            terminalEmulatorControl1.BackColor = Color.Black;
            terminalEmulatorControl1.ForeColor = Color.White;
        }

        if (settings.CommandWindowFont != null && HostHelpers.AppServices.AppSettings.Common.GUI.UseCommandWindowFont)
            terminalEmulatorControl1.Font = settings.CommandWindowFont;
    }

    /// <summary>
    /// Output arriving before any channel has set the decoder is dropped; otherwise the given slice
    /// is decoded and appended to the terminal.
    /// </summary>
    void OnDataReceived(object sender, byte[] data, int offset, int count, int reserved)
    {
        var decoder = _decoder;
        if (decoder == null)
            return;

        string text = decoder.Decode(data, offset, count);
        terminalEmulatorControl1.WriteText(text);
    }

    /// <summary>
    /// Detaches the old channel's output, shows the link label when there is no channel and the
    /// terminal otherwise, and resets the terminal. A new channel gets a fresh decoder, its output
    /// handler, listening switched on, the current terminal size and the X11 handler. The toolbar
    /// is enabled only with a channel, so toolbar handlers can assume _ssh is set.
    /// </summary>
    void OnChannelChanged(ISshChannel previousChannel, ISshChannel newChannel, bool hasLogFile)
    {
        if (previousChannel != null)
            previousChannel.DataReceived -= OnDataReceived;

        linkLabel1.Visible = newChannel == null;
        terminalEmulatorControl1.Visible = newChannel != null;
        terminalEmulatorControl1.ResetTerminal();

        if (newChannel != null)
        {
            _decoder = new Utf8Decoder();
            newChannel.DataReceived += OnDataReceived;
            newChannel.IsListening = true;
            newChannel.ResizeWindow(terminalEmulatorControl1.TerminalSize.Width, terminalEmulatorControl1.TerminalSize.Height, 0, 0);
            AttachX11Handler(newChannel, this);
        }

        toolStripLabel1.Visible = false;
        toolStrip1.Enabled = newChannel != null;
        _lastReadDir = null;
        // The button works only when the session found a log file name.
        btnOpenTerminal.Visible = hasLogFile;
    }

    /// <summary>
    /// A session matching the settings is reused and the text, if any, sent to it. Otherwise the
    /// old session is disposed and a new one created without connecting; the link click or sent
    /// text makes the connection.
    /// </summary>
    public void ConnectShell(RemoteHostSettings rs1, VisualGDBProjectSettings2 activeProject, TerminalTextRequest text = null)
    {
        if (_ssh?.MatchesSettings(rs1) ?? false)
        {
            if (text != null)
                _ssh.SendText(text);
            return;
        }

        ActionDisposable.DisposeAndClear(ref _ssh);

        _ssh = new ShellSession(rs1, activeProject, this);
        linkLabel1.Text = "Click here to open a new shell as " + _ssh.DisplayName;
        btnOpenTerminal.Visible = false;

        if (text != null)
            _ssh.SendText(text);
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        _ssh?.Open();
    }

    public override void OnDeferredAction()
    {
        base.OnDeferredAction();
        _ssh?.Detach();
    }

    /// <summary>
    /// Forwards each block of terminal input to the channel.
    /// </summary>
    void title_Write(object sender, byte[] data, TerminalEmulatorControl2.DataEventArgs e)
    {
        _ssh.WriteInput(data, e);
    }

    void terminalEmulatorControl1_TitleChanged(object sender, EventArgs e)
    {
        toolStripLabel1.Visible = true;
        toolStripLabel1.Text = terminalEmulatorControl1.Title;
    }

    void terminalEmulatorControl1_TerminalResized(TerminalEmulatorControl2 sender, int x, int y)
    {
        _ssh?.ResizeChannel(x, y);
    }

    /// <summary>
    /// Shows the download dialog starting at the shell's detected current directory, with the
    /// working directory as local target; on OK the file is copied on a separate thread.
    /// </summary>
    void provideLocalFolder(object sender, EventArgs e)
    {
        try
        {
            var localDirectory = SmarTTY.GUI.Backend.RemoteDirHelper.TryGetCurrentDir(terminalEmulatorControl1, _ssh.GetSession(), ref _lastReadDir);
            RemoteFileDialog2 dlg = new RemoteFileDialog2(new MessageHandler(terminalEmulatorControl1_LinkReceived), localDirectory, false);
            dlg.LocalDirectory = _ssh.workingDirectory;
            ShowDialogInTheSamePlaceAs(dlg);
            if (dlg.ShowModal() != DialogResult.OK)
                return;
            DownloadRemoteToLocal(dlg.SelectedPath, dlg.LocalDirectory);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Remote start folder falls back from the detected current directory to the cached
    /// _lastReadDir, then to "/"; with neither available the browser opens at "/". The chosen file
    /// lands in the working directory.
    /// </summary>
    void btnQuickDownload_Click(object sender, EventArgs e)
    {
        try
        {
            var remoteDirectory = SmarTTY.GUI.Backend.RemoteDirHelper.TryGetCurrentDir(terminalEmulatorControl1, _ssh.GetSession(), ref _lastReadDir);
            if (remoteDirectory == null)
                remoteDirectory = _lastReadDir;
            if (remoteDirectory == null)
                remoteDirectory = "/";

            remoteFileDialogHelper1.InitialDirectory = remoteDirectory;
            var remotePath = remoteFileDialogHelper1.BrowseForFile();
            if (remotePath != null)
                DownloadRemoteToLocal(remotePath, _ssh.workingDirectory);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// On OK the chosen local file is uploaded into the dialog's remote directory on a separate
    /// thread.
    /// </summary>
    void ownUploadDialog(object sender, EventArgs e)
    {
        try
        {
            UploadDialog dlg = new UploadDialog(new MessageHandler(terminalEmulatorControl1_LinkReceived));
            dlg.RemoteDirectory = SmarTTY.GUI.Backend.RemoteDirHelper.TryGetCurrentDir(terminalEmulatorControl1, _ssh.GetSession(), ref _lastReadDir);
            ShowDialogInTheSamePlaceAs(dlg);
            if (dlg.ShowModal() != DialogResult.OK)
                return;
            UploadLocalToRemote(dlg.LocalPath, dlg.RemoteDirectory);

        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Centres the form over this control, then clamps it to the primary screen's bounds. Example:
    /// control centre X 200, form width 600 gives left -100, clamped to 0.
    /// </summary>
    void ShowDialogInTheSamePlaceAs(Form form)
    {
        var shellRect = RectangleToScreen(ClientRectangle);
        var shellCenterX = shellRect.Left + shellRect.Width / 2;
        var shellCenterY = shellRect.Top + shellRect.Height / 2;
        var formLeft = shellCenterX - form.Width / 2;
        var formTop = shellCenterY - form.Height / 2;
        var screen = Screen.PrimaryScreen.Bounds;

        if (formTop < 0)
            formTop = 0;
        else if (formTop > screen.Height - form.Height)
            formTop = screen.Height - form.Height;

        if (formLeft < 0)
            formLeft = 0;
        else if (formLeft > screen.Width - form.Width)
            formLeft = screen.Width - form.Width;


        form.StartPosition = FormStartPosition.Manual;
        form.Left = formLeft;
        form.Top = formTop;
    }

    /// <summary>
    /// Modeless form with the session and download direction; it does its own transfer without this
    /// control's progress bar.
    /// </summary>
    void onDownloadDirClick(object sender, EventArgs e)
    {
        try
        {
            var dlg = new DirectoryTransferForm(_ssh.GetSession(), false);
            dlg.LocalDirectory = _ssh.workingDirectory;
            ShowDialogInTheSamePlaceAs(dlg);
            dlg.Show();
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Same as the download form, with the direction flag set to upload.
    /// </summary>
    void onUploadDirClick(object sender, EventArgs e)
    {
        try
        {
            var dlg = new DirectoryTransferForm(_ssh.GetSession(), true);
            dlg.LocalDirectory = _ssh.workingDirectory;
            ShowDialogInTheSamePlaceAs(dlg);
            dlg.Show();
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Opens a channel running link and text joined by a space and hands it back as a
    /// ChannelLogSession; when no channel is returned clickAction stays unchanged. Also wired to
    /// the dialog helper's CommandRequested event.
    /// </summary>
    void terminalEmulatorControl1_LinkReceived(string link, string text, ref ILogSession clickAction)
    {
        var c = _ssh.GetSession().OpenChannel(link + " " + text, null, SortOrder2.Ascending);
        if (c != null)
            clickAction = new ChannelLogSession(c);
    }

    /// <summary>
    /// Arguments are copied to locals captured by Invoked so the UI-thread call sees the same
    /// values. Only copy callbacks pass userRequestedCancellation, so the throw unwinds
    /// StreamCopier.Copy into TransferFile's catch and never happens on the re-posted call.
    /// </summary>
    void ReportOperationProgress(long processed, long total, Exception ex = null, bool userRequestedCancellation = false)
    {
        var processedValue = processed;
        var totalValue = total;
        var exValue = ex;

        if (_cancelRequested && userRequestedCancellation)
        {
            throw new OperationCanceledException();
        }

        if (InvokeRequired)
        {
            BeginInvoke(new ThreadStart(Invoked));
            return;
        }

        try
        {
            // (0, 1) at start shows the bar at zero; (0, 0) at the end hides it and restores the
            // buttons.
            bool inProgress = (totalValue != 0 && processed <= totalValue);
            _controlPreviouslyVisible = inProgress;
            btnDownload.Visible = btnQuickDownload.Visible = btnUpload.Visible = btnDownloadDir.Visible = btnUploadDir.Visible = !inProgress;
            btnCancel.Visible = tssBar.Visible = inProgress;
            if (inProgress)
                tssBar.Value = (int) (processedValue * tssBar.Maximum / totalValue);
            // Cancellation ends the transfer silently; other errors are shown.
            if (exValue != null && !(exValue is OperationCanceledException))
                MessageDialogs.HandleException(exValue);
        }
        catch
        {
        }

        void Invoked()
        {
            ReportOperationProgress(processedValue, totalValue, exValue, false);
        }
    }

    /// <summary>
    /// Passes true so a pending cancel request stops the copy here.
    /// </summary>
    void OnCopyProgress(long processed, long total)
    {
        ReportOperationProgress(processed, total, null, true);
    }

    /// <summary>
    /// Length is used only when creating a remote file. Local writes create or truncate; local
    /// reads let other processes keep writing.
    /// </summary>
    private System.IO.Stream getTransferStream(bool remote, bool write, string path, long length = 0L)
    {
        if (remote)
        {
            if (write)
                return _ssh.GetSession().CreateRemoteFileWriteStream(path, length, default(System.DateTime), default(int?));
            else return _ssh.GetSession().OpenRemoteFileReadStream(path);
        }
        else
        {
            if (write)
                return System.IO.File.Open(path, FileMode.Create, FileAccess.Write);
            else return System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

    }

    /// <summary>
    /// The source is opened first because its Length sizes the destination. Completion is reported
    /// as (0, 0) and failure as (0, 0) with the exception, both hiding the progress bar.
    /// </summary>
    private void TransferFile(string sourcePath, string destinationPath, bool fromRemote)
    {
        try
        {
            using (var src = getTransferStream(fromRemote, false, sourcePath))
            {
                using (var dst = getTransferStream(!fromRemote, true, destinationPath, src.Length))
                {
                    StreamCopier.Copy(src, dst, new StreamCopier.ProgressCallback(OnCopyProgress), -1L);
                }
            }

            ReportOperationProgress(0, 0);
        }
        catch (Exception ex)
        {
            ReportOperationProgress(0, 0, ex);
        }
    }

    /// <summary>
    /// Destination is the local directory plus the remote path's file name. The (0, 1) report sets
    /// _controlPreviouslyVisible before FitToolbarContent, which otherwise returns without sizing
    /// the bar.
    /// </summary>
    void DownloadRemoteToLocal(string remotePath, string localDirectory)
    {
        var thread = new Thread(delegate ()
        {
            TransferFile(remotePath, Path.Combine(localDirectory, PathHelper.GetFileName(remotePath)), true);
        });
        _cancelRequested = false;
        ReportOperationProgress(0, 1);
        FitToolbarContent();

        thread.Start();
    }

    /// <summary>
    /// The remote path uses "/": C:\a\b.txt into /home/u becomes /home/u/b.txt.
    /// </summary>
    void UploadLocalToRemote(string localPath, string remoteDirectory)
    {
        var thread = new Thread(delegate ()
        {
            TransferFile(localPath, remoteDirectory + "/" + Path.GetFileName(localPath), false);
        });

        _cancelRequested = false;
        ReportOperationProgress(0, 1);
        FitToolbarContent();

        thread.Start();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitToolbarContent();
    }

    void toolStripLabel1_TextChanged(object sender, EventArgs e)
    {
        FitToolbarContent();
    }

    /// <summary>
    /// Gives the progress bar the width left after the other visible items, minus 20 px: a 862 px
    /// control with 150 px of items yields 692. A zero or negative remainder leaves the width as
    /// is; errors are ignored.
    /// </summary>
    void FitToolbarContent()
    {
        try
        {
            if (!_controlPreviouslyVisible)
                return;

            int additionalWidth = 0;
            foreach (ToolStripItem item in toolStrip1.Items)
                if (item != tssBar && item.Visible)
                    additionalWidth += item.Width;

            int remainingWidth = Width - additionalWidth - 20;
            if (remainingWidth > 0)
                tssBar.Width = remainingWidth;
        }
        catch
        {

        }
    }

    /// <summary>
    /// Only sets the flag; the copy stops at its next progress callback.
    /// </summary>
    void btnCancel_Click(object sender, EventArgs e)
    {
        _cancelRequested = true;
    }

    /// <summary>
    /// Keeps the toggle button and the terminal's key capture in step.
    /// </summary>
    private void OnCaptureGlobalKeysClick(object sender, EventArgs e)
    {
        terminalEmulatorControl1.CaptureGlobalKeys = btnCaptureKeys.Checked = !btnCaptureKeys.Checked;
    }

    /// <summary>
    /// Installs OpenX11Channel as the TCP client factory for the channel's worker; the channel must
    /// be an SshChannelBase, as the direct cast throws otherwise, and a connection that is not an
    /// SshConnectionWorker is left alone.
    /// </summary>
    public static void AttachX11Handler(ISshChannel channel, Control owner)
    {
        if (channel == null)
            return;

        var worker = ((SshChannelBase)channel).Connection as SshConnectionWorker;
        if (worker == null)
            return;

        worker.ConnectionFactory = new SshConnectionWorker.TcpClientFactory(OpenX11Channel);
    }

    /// <summary>
    /// Waits up to 300 ms for localhost:6000; on success the socket is used directly. When
    /// EndConnect throws, the pending result is dropped and the same socket goes to the locate
    /// flow.
    /// </summary>
    public static TcpClient OpenX11Channel()
    {
        TcpClient socket = new TcpClient();

        Logger.TraceLog.WriteLine("Received X11 channel request. Trying localhost:6000...");
        var connectResult = socket.BeginConnect("localhost", 6000, null, null);
        if (connectResult.AsyncWaitHandle.WaitOne(300, false))
        {
            try
            {
                socket.EndConnect(connectResult);
                return socket;
            }
            catch (Exception ex)
            {
                connectResult = null;
                Logger.TraceLog.LogException(ex, "failed to open an X11 channel");
            }
        }

        Logger.TraceLog.WriteLine("No local X server running. Invoking location GUI...");
        return LocateXServerCallback_CheckAlreadyRunning(socket, connectResult);
    }

    /// <summary>
    /// On the UI thread, a missing or nonexistent configured X server path brings up the install
    /// form; an OK result stores the chosen path. Only Ignore with a connected socket returns
    /// non-null; every other path, including errors, returns null and falls through to
    /// WaitForXServer.
    /// </summary>
    private static TcpClient LocateXServerCallback_CheckAlreadyRunning(TcpClient socket, IAsyncResult connectResult)
    {
        var x = HostHelpers.InvokeOnUiThread<TcpClient>(delegate ()
        {
            try
            {
                var filename = HostHelpers.AppServices.AppSettings.Common.Tools.XMingLocation;
                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                {
                    var dlg = new XMingInstallForm(socket, connectResult, filename);

                    var result = dlg.ShowModal();
                    if (result == DialogResult.Ignore && socket.Connected)
                        return socket; //continue without X server

                    if (result != DialogResult.OK)
                        return null; //cancel the SSH connection

                    filename = dlg.ExecutablePath;
                    if (!string.IsNullOrEmpty(filename))
                        try
                        {
                            HostHelpers.AppServices.AppSettings.Common.Tools.XMingLocation = filename;
                            HostHelpers.AppServices.AppSettings.Save();
                        }
                        catch
                        {
                        }
                }
            }
            catch
            {
            }

            return null;
        }, false);
        return x ??
            XServerLauncher.WaitForXServer(socket, connectResult);
    }

    void btnOpenTerminal_Click(object sender, EventArgs e)
    {
        // OpenSeparateSession opens the session's log file name in the editor.
        MessageDialogs.TryInvoke(new Action(OpenSeparateSession), false);
    }

    void OpenSeparateSession()
    {
        _ssh.OpenProjectFolder();
    }

    /// <summary>
    /// Disposes the designer components, which include the port forwarder and the remote file
    /// dialog helper.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Start state: toolbar disabled, terminal hidden, link label shown; the progress bar's Maximum
    /// of 1000 is the scale ReportOperationProgress uses.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SshChannelToolControl));
        HighlightStyle highlightStyle1 = new HighlightStyle();
        this.toolStrip1 = new System.Windows.Forms.ToolStrip();
        this.btnDownload = new System.Windows.Forms.ToolStripButton();
        this.btnQuickDownload = new System.Windows.Forms.ToolStripButton();
        this.btnUpload = new System.Windows.Forms.ToolStripButton();
        this.btnDownloadDir = new System.Windows.Forms.ToolStripButton();
        this.btnUploadDir = new System.Windows.Forms.ToolStripButton();
        this.btnCaptureKeys = new System.Windows.Forms.ToolStripButton();
        this.btnOpenTerminal = new System.Windows.Forms.ToolStripButton();
        this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
        this.btnCancel = new System.Windows.Forms.ToolStripButton();
        this.tssBar = new System.Windows.Forms.ToolStripProgressBar();
        this.terminalEmulatorControl1 = new TerminalEmulatorControl2();
        this.terminalPortForwarder1 = new TerminalPortForwarder(this.components);
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.remoteFileDialogHelper1 = new RemoteFileDialogHelper(this.components);
        this.toolStrip1.SuspendLayout();
        this.SuspendLayout();
        // 
        // toolStrip1
        // 
        this.toolStrip1.Enabled = false;
        this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnDownload,
            this.btnQuickDownload,
            this.btnUpload,
            this.btnDownloadDir,
            this.btnUploadDir,
            this.btnCaptureKeys,
            this.btnOpenTerminal,
            this.toolStripLabel1,
            this.btnCancel,
            this.tssBar});
        this.toolStrip1.Location = new System.Drawing.Point(0, 0);
        this.toolStrip1.Name = "toolStrip1";
        this.toolStrip1.Size = new System.Drawing.Size(862, 25);
        this.toolStrip1.TabIndex = 0;
        this.toolStrip1.Text = "toolStrip1";
        // 
        // btnDownload
        // 
        this.btnDownload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnDownload.Image = ((System.Drawing.Image)(resources.GetObject("btnDownload.Image")));
        this.btnDownload.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnDownload.Name = "btnDownload";
        this.btnDownload.Size = new System.Drawing.Size(23, 22);
        this.btnDownload.Text = "Download a file";
        this.btnDownload.Click += new System.EventHandler(this.provideLocalFolder);
        // 
        // btnQuickDownload
        // 
        this.btnQuickDownload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnQuickDownload.Image = ((System.Drawing.Image)(resources.GetObject("btnQuickDownload.Image")));
        this.btnQuickDownload.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnQuickDownload.Name = "btnQuickDownload";
        this.btnQuickDownload.Size = new System.Drawing.Size(23, 22);
        this.btnQuickDownload.Text = "One-click download";
        this.btnQuickDownload.Click += new System.EventHandler(this.btnQuickDownload_Click);
        // 
        // btnUpload
        // 
        this.btnUpload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnUpload.Image = ((System.Drawing.Image)(resources.GetObject("btnUpload.Image")));
        this.btnUpload.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnUpload.Name = "btnUpload";
        this.btnUpload.Size = new System.Drawing.Size(23, 22);
        this.btnUpload.Text = "Upload a file";
        this.btnUpload.Click += new System.EventHandler(this.ownUploadDialog);
        // 
        // btnDownloadDir
        // 
        this.btnDownloadDir.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnDownloadDir.Image = ((System.Drawing.Image)(resources.GetObject("btnDownloadDir.Image")));
        this.btnDownloadDir.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnDownloadDir.Name = "btnDownloadDir";
        this.btnDownloadDir.Size = new System.Drawing.Size(23, 22);
        this.btnDownloadDir.Text = "Download a directory";
        this.btnDownloadDir.Click += new System.EventHandler(this.onDownloadDirClick);
        // 
        // btnUploadDir
        // 
        this.btnUploadDir.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnUploadDir.Image = ((System.Drawing.Image)(resources.GetObject("btnUploadDir.Image")));
        this.btnUploadDir.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnUploadDir.Name = "btnUploadDir";
        this.btnUploadDir.Size = new System.Drawing.Size(23, 22);
        this.btnUploadDir.Text = "Upload a directory";
        this.btnUploadDir.Click += new System.EventHandler(this.onUploadDirClick);
        // 
        // btnCaptureKeys
        // 
        this.btnCaptureKeys.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnCaptureKeys.Image = ((System.Drawing.Image)(resources.GetObject("btnCaptureKeys.Image")));
        this.btnCaptureKeys.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnCaptureKeys.Name = "btnCaptureKeys";
        this.btnCaptureKeys.Size = new System.Drawing.Size(23, 22);
        this.btnCaptureKeys.Text = "Capture global key combinations (e.g. Ctrl-O)";
        this.btnCaptureKeys.Click += new System.EventHandler(this.OnCaptureGlobalKeysClick);
        // 
        // btnOpenTerminal
        // 
        this.btnOpenTerminal.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnOpenTerminal.Image = ((System.Drawing.Image)(resources.GetObject("btnOpenTerminal.Image")));
        this.btnOpenTerminal.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnOpenTerminal.Name = "btnOpenTerminal";
        this.btnOpenTerminal.Size = new System.Drawing.Size(23, 22);
        this.btnOpenTerminal.Text = "Open another SSH session in a separate window";
        this.btnOpenTerminal.Click += new System.EventHandler(this.btnOpenTerminal_Click);
        // 
        // toolStripLabel1
        // 
        this.toolStripLabel1.Name = "toolStripLabel1";
        this.toolStripLabel1.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
        this.toolStripLabel1.Size = new System.Drawing.Size(39, 22);
        this.toolStripLabel1.Text = "Ready";
        this.toolStripLabel1.Visible = false;
        this.toolStripLabel1.TextChanged += new System.EventHandler(this.toolStripLabel1_TextChanged);
        // 
        // btnCancel
        // 
        this.btnCancel.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
        this.btnCancel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnCancel.Image = ((System.Drawing.Image)(resources.GetObject("btnCancel.Image")));
        this.btnCancel.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
        this.btnCancel.Size = new System.Drawing.Size(23, 22);
        this.btnCancel.Text = "Cancel";
        this.btnCancel.Visible = false;
        this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
        // 
        // tssBar
        // 
        this.tssBar.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
        this.tssBar.AutoSize = false;
        this.tssBar.Maximum = 1000;
        this.tssBar.Name = "toolStripProgressBar1";
        this.tssBar.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
        this.tssBar.Size = new System.Drawing.Size(200, 22);
        this.tssBar.Visible = false;
        // 
        // terminalEmulatorControl1
        // 
        this.terminalEmulatorControl1.ScrollbackLines = 0;
        this.terminalEmulatorControl1.AutoScroll = true;
        this.terminalEmulatorControl1.AutoWrap = true;
        this.terminalEmulatorControl1.BackColor = System.Drawing.Color.Black;
        this.terminalEmulatorControl1.BeepBehavior = TerminalEmulatorControl2.BeepMode.None;
        this.terminalEmulatorControl1.CustomKeyMap = null;
        this.terminalEmulatorControl1.CursorColor = System.Drawing.Color.White;
        this.terminalEmulatorControl1.CaptureGlobalKeys = false;
        this.terminalEmulatorControl1.Bounds = new System.Drawing.Rectangle(0, 0, 0, 0);
        this.terminalEmulatorControl1.WordWrap = true;
        this.terminalEmulatorControl1.CellPadding = 8;
        this.terminalEmulatorControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.terminalEmulatorControl1.DeferLayout = false;
        this.terminalEmulatorControl1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.terminalEmulatorControl1.ForeColor = System.Drawing.Color.LightGray;
        this.terminalEmulatorControl1.CaretLocked = true;
        this.terminalEmulatorControl1.CaretHidden = false;
        this.terminalEmulatorControl1.MarginsHidden = true;
        this.terminalEmulatorControl1.HorizontalScrollBarVisible = true;
        this.terminalEmulatorControl1.LocalEcho = false;
        this.terminalEmulatorControl1.TopLine = 0;
        this.terminalEmulatorControl1.ShowLineNumbers = true;
        this.terminalEmulatorControl1.ScrollRow = 0;
        this.terminalEmulatorControl1.Location = new System.Drawing.Point(0, 25);
        this.terminalEmulatorControl1.SelectionStyle = highlightStyle1;
        this.terminalEmulatorControl1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
        this.terminalEmulatorControl1.CursorShape = TerminalEmulatorControl2.CaretShape.Block;
        this.terminalEmulatorControl1.Name = "terminalEmulatorControl1";
        this.terminalEmulatorControl1.LinkDetector = null;
        this.terminalEmulatorControl1.OverwriteMode = false;
        this.terminalEmulatorControl1.IsReadOnly = true;
        this.terminalEmulatorControl1.ScrollFromTop = true;
        this.terminalEmulatorControl1.AutoIndent = false;
        this.terminalEmulatorControl1.SingleLine = false;
        this.terminalEmulatorControl1.Size = new System.Drawing.Size(862, 338);
        this.terminalEmulatorControl1.ScaleMode = false;
        this.terminalEmulatorControl1.TabIndex = 15;
        this.terminalEmulatorControl1.TabWidth = 4;
        this.terminalEmulatorControl1.MaxLineCount = int.MaxValue;
        this.terminalEmulatorControl1.Title = null;
        this.terminalEmulatorControl1.IsModified = false;
        this.terminalEmulatorControl1.Visible = false;
        this.terminalEmulatorControl1.VerticalScrollBarVisible = true;
        this.terminalEmulatorControl1.PortForwarder = this.terminalPortForwarder1;
        this.terminalEmulatorControl1.TerminalResized += new TerminalEmulatorControl2.TerminalDataHandler(this.terminalEmulatorControl1_TerminalResized);
        this.terminalEmulatorControl1.InputReceived += new TerminalEmulatorControl2.InputEventHandler(this.title_Write);
        this.terminalEmulatorControl1.TitleChanged += new System.EventHandler(this.terminalEmulatorControl1_TitleChanged);
        // 
        // linkLabel1
        // 
        this.linkLabel1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.linkLabel1.Location = new System.Drawing.Point(0, 0);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(862, 363);
        this.linkLabel1.TabIndex = 16;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Click here to open a new shell";
        this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // remoteFileDialogHelper1
        // 
        this.remoteFileDialogHelper1.Title = null;
        this.remoteFileDialogHelper1.InitialDirectory = null;
        this.remoteFileDialogHelper1.Filter = null;
        this.remoteFileDialogHelper1.CommandRequested += new MessageHandler(this.terminalEmulatorControl1_LinkReceived);
        // 
        // SshChannelToolControl
        // 
        this.Controls.Add(this.terminalEmulatorControl1);
        this.Controls.Add(this.toolStrip1);
        this.Controls.Add(this.linkLabel1);
        this.Name = "SSHChannelToolControl";
        this.Size = new System.Drawing.Size(862, 363);
        Text = "SSH Console";
        this.toolStrip1.ResumeLayout(false);
        this.toolStrip1.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
