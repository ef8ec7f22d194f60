/*
 * Downloads a toolchain installer in the background, lets the user pick an install directory and
 * scope, then runs the installer and shows its progress. The constructor starts the download
 * thread at once. Progress reaches the UI thread through posted delegates. The installer is
 * launched only when the download has finished and the user has pressed Install, in either order;
 * HandleDownloadSuccessful is called from both paths and acts only on whichever comes second.
 * After launch, a timer polls a shared-memory status block that the installer process is given the
 * name of. The poll stops when the process exits, and the dialog closes with OK or Cancel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using static VisualGDB.Backend.DownloadablePackageCatalog;
using File = System.IO.File;

public class ToolchainInstallForm : BaseForm2, IBuildTask, IGuiDispatcher
{
	private string outputPath;

	private VisualGDB.Backend.DownloadablePackageCatalog.ToolchainSummary summary;
	private int mCurrentStage;
	public int CurrentStage
	{
		get { return mCurrentStage; }
		set { mCurrentStage = value; }
	}
	private bool isCancel;
	public bool IsAborted { get { return isCancel;  } }
	/// <summary>
	/// When true, progress reports from the downloader throw OperationCanceledException once the
	/// form has closed, which stops the download.
	/// </summary>
	private bool throwIfCanceled;
	public bool ThrowIfCanceled { get { return throwIfCanceled; } set { throwIfCanceled = value; } }
	public event System.Threading.ThreadStart Aborted;
	public string installDirectory;

	private System.ComponentModel.IContainer components;
	private Label lblInstallDir;
	private FolderSelector txtInstallDir;
	private Button btnInstall;
	private Label lblInstallStatus;
	private CheckBox chbAcceptConditions;
	private LinkLabel llblViewLicense;
	private ProgressBar pbInstallProgress;
	private RadioButton rbCurrentUser;
	private RadioButton rbAllUsers;
	private System.Windows.Forms.Timer timer;
	private System.Windows.Forms.Timer timer2;

	/// <summary>
	/// The download starts before the dialog is shown, so it runs while the user reads the license
	/// and chooses a directory.
	/// </summary>
	public ToolchainInstallForm(VisualGDB.Backend.DownloadablePackageCatalog.ToolchainSummary s)
	{
		InitializeComponent();
		summary = s;
		txtInstallDir.Text = "C:\\SysGCC\\" + s.Target;
		new Thread(ThreadProc).Start();
	}

	private void ThreadProc()
	{
		try
		{
			// The form passes itself as both the progress sink and the GUI dispatcher, so the
			// downloader's callbacks arrive at the explicit interface members below.
			outputPath = PackageDownloader.DownloadFileList(summary.BuildURLList(), summary.PackageSize, summary.PackageHash, HostHelpers.AppServices.AppSettings.Common.Other.DownloadThreads, this, null, null);
			// success is set before the completion is posted, so HandleDownloadSuccessful on the
			// UI thread sees it.
			success = true;
			HostHelpers.TryPostToDispatcher(HandleDownloadSuccessful);
		}
		catch (Exception e)
		{
			HandleDownloadFailed(e);
		}
	}

	private void HandleDownloadFailed(Exception x)
	{
		HostHelpers.TryPostToDispatcher((Action)delegate { MessageDialogs.HandleException(x); });
	}

	private void OnDownloadProgress(MultiThreadedDownloader downloader, long bytesDone, long bytesTotal, long rate)
	{
		try
		{
			BeginInvoke(new ThreadStart(delegate { UpdateControls(bytesDone, bytesTotal); }));
		}
		catch
		{
		}
	}

	void IBuildTask.ReportTaskProgress(string a) { }
	void IBuildTask.ReportTaskProgress(long completed, long total, string description)
	{
		// isCancel is set by OnFormClosed; throwing here is how a closed form stops a running
		// download.
		if (ThrowIfCanceled && IsAborted)
			throw new OperationCanceledException();
		HostHelpers.TryPostToDispatcher(delegate { UpdateControls(completed, total); });
	}
	void IBuildTask.SkipCurrentTask() { }
	void IBuildTask.ReportTaskCompletion(bool success) { }
	void IBuildTask.FlagTaskAsSkipped(int index) { }
	void IBuildTask.AppendLogLine(string text) { }

	void IGuiDispatcher.QueueGUIAction(Action a) { HostHelpers.TryPostToDispatcher(a); }
	_Result IGuiDispatcher.InvokeGUIAction<_Result>(ValueFactory<_Result> a) { return HostHelpers.InvokeWithResult<_Result>(() => a()); }

	private void UpdateControls(long completed, long total)
	{
		if (!IsHandleCreated)
			return;
		// A report with an unknown total falls back to the catalog's package size. If that is also
		// unknown, or the count overshoots it, the bar switches to marquee instead of showing a
		// wrong fraction.
		if (total <= 0)
			total = summary.PackageSize;
		if (total <= 0 || completed > total)
			pbInstallProgress.Style = ProgressBarStyle.Marquee;
		else
		{
			pbInstallProgress.Style = ProgressBarStyle.Continuous;
			// The product is taken in long before dividing, so large byte counts don't overflow.
			// For example, 25,000,000 of 100,000,000 bytes with Maximum 1000 gives 250.
			int newValue = (int)(completed * pbInstallProgress.Maximum / total);
			pbInstallProgress.Value = newValue;
		}
	}
	/// <summary>
	/// Runs twice: once posted after the download, once from the Install click. A still-enabled
	/// Install button means the user hasn't confirmed yet. A non-null runner means the installer
	/// was already launched, so the second call does nothing.
	/// </summary>
	private void HandleDownloadSuccessful()
	{
		if (success)
			lblInstallStatus.Text = "Download completed.";
		if (btnInstall.Enabled)
			return;
		if (runner != null)
			return;

		// Reached when the user clicked Install before the download finished. The posted call
		// after the download completes will start the install.
		if (!success)
			return; //Install already aborted

		// The file is renamed to .exe so Process.Start runs it as a program.
		if (!outputPath.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
		{
			string newPath = Path.ChangeExtension(outputPath, ".exe");
			File.Move(outputPath, newPath);
			outputPath = newPath;
		}

		runner = new ToolchainInstaller(outputPath);
		runner.Start5(txtInstallDir.Text, rbAllUsers.Checked);
		pbInstallProgress.Value = 0;
		timer.Enabled = true;
		lblInstallStatus.Text = "Installing toolchain...";
	}

	/// <summary>
	/// Launches the installer and reads its progress and result from a named shared-memory block
	/// whose name suffix is passed to the process on its command line.
	/// </summary>
	public class ToolchainInstaller : IDisposable
	{
		/// <summary>
		/// Sequential Unicode layout, so the fields can be read straight from the mapped memory.
		/// Message is a fixed 4000-char buffer, of which MessageLength chars are valid.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct StatusRecord
		{
			public ulong Downloaded, Total;
			public int Stage, MessageLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4000)]
			public char[] Message;
		}
		private string exePath;
		private static int uniqID;
		private string uniqueSuffix;
		private Process processHandle;
		private IntPtr mapAddress;
		private Microsoft.Win32.SafeHandles.SafeFileHandle mapHandle;
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileMapping(IntPtr h, IntPtr s, uint flags, uint maxSize, uint sizeof1MB, [MarshalAs(UnmanagedType.LPTStr)] String name);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr MapViewOfFile(Microsoft.Win32.SafeHandles.SafeFileHandle hMapFile, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool UnmapViewOfFile(IntPtr hMapFile);

		public ToolchainInstaller(string exePath)
		{
			this.exePath = exePath;
			// Process id plus a static counter keeps the mapping name distinct across processes
			// and across installers within one process.
			this.uniqueSuffix = string.Format("{0}_{1}", Process.GetCurrentProcess().Id, uniqID++);

			uint structSize = (uint)Marshal.SizeOf(typeof(StatusRecord));
			// A handle of -1 backs the mapping with the paging file rather than a disk file. Flag
			// 4 is PAGE_READWRITE, and the size is exactly one StatusRecord.
			mapHandle = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 4, 0, structSize, "com_gnutoolchains_StatusMapping_" + uniqueSuffix);
			if (!mapHandle.IsInvalid)
				mapAddress = MapViewOfFile(mapHandle, 4, 0, 0, UIntPtr.Zero);
		}

		private StatusRecord Read()
		{
			if (mapAddress == IntPtr.Zero)
				return new StatusRecord();
			return (StatusRecord)Marshal.PtrToStructure(mapAddress, typeof(StatusRecord));
		}

		public string ErrorMessage
		{
			get
			{
				if (!processHandle.HasExited)
					return "Installation is still running";

				var innerStatus = Read();
				// Stage 1 is the only value treated as success, and only together with exit code
				// 0. For example, Stage 1 with exit code 5 reports the Win32 text for 5. Stage 3
				// with no message reports the Win32 text for 2. An unwritten block (Stage 0) gives
				// -1.
				int status = innerStatus.Stage - 1;
				if (status == 0 && processHandle.ExitCode == 0)
					return null;
				if (status == 0)
					status = processHandle.ExitCode;
				if (innerStatus.MessageLength == 0)
					return new Win32Exception(status).Message;
				return new string(innerStatus.Message, 0, innerStatus.MessageLength);
			}
		}

		internal void Start5(string installDir, bool useForAllUsers)
		{
			try
			{
				// Quotes are stripped from the directory so it can't break out of the quoted
				// /AUTOINSTALL argument. On failure the error is shown and processHandle stays
				// null.
				string args = string.Format("\"/AUTOINSTALL:{0}\" /PROGRESSTOKEN:{1}", (installDir ?? "").Replace("\"", ""), uniqueSuffix);
				if (useForAllUsers)
					args += " /ALLUSERS";
				processHandle = Process.Start(exePath, args);
			}
			catch (Exception x)
			{
				MessageDialogs.HandleException(x);
			}
		}

		public bool IsRunning
		{
			// A missing process counts as running.
			get { return processHandle == null || !processHandle.HasExited; }
		}

		public int GetProgress(int totalProgress)
		{
			var reportedState = Read();

			if (totalProgress == 0)
				return 0;

			// A zero total is replaced by 1 to avoid dividing by zero. The result is scaled and
			// clamped: 300 of 1200 with totalProgress 1000 gives 250.
			if (reportedState.Total == 0)
				reportedState.Total = 1;

			return Math.Min((int)(reportedState.Downloaded * (ulong)totalProgress / reportedState.Total), totalProgress);
		}

		public void Dispose()
		{
			if (mapAddress != IntPtr.Zero)
			{
				// mapAddress is cleared before unmapping, so a later Read returns an empty record
				// instead of touching unmapped memory.
				var m = mapAddress;
				mapAddress = IntPtr.Zero;
				UnmapViewOfFile(m);
			}
			if (mapHandle != null)
				mapHandle.Close();
		}

		public bool WaitForExit(int msTimeout)
		{
			return processHandle.WaitForExit(msTimeout);
		}
	}

	/// <summary>
	/// Poll tick, enabled only after the installer starts. Setting DialogResult closes the modal
	/// dialog, which leads to OnFormClosed.
	/// </summary>
	private void timer_Tick(object sender, EventArgs e)
	{
		if (runner != null)
		{
			pbInstallProgress.Value = runner.GetProgress(pbInstallProgress.Maximum);
			pbInstallProgress.Style = ProgressBarStyle.Continuous;
			if (!runner.IsRunning)
			{
				timer.Enabled = false;
				string error = runner.ErrorMessage;
				if (error == null)
					DialogResult = DialogResult.OK;
				else
				{
					MessageDialogs.ShowError("Cannot install toolchain: {0}. Please download and install it manually from http://toolchains.example/", error);
					DialogResult = DialogResult.Cancel;
				}
				runner.Dispose();
				runner = null;
			}
		}
	}

	private void llblViewLicense_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
	{
		string url = summary.PackageLicenseURL;
		if (url != null && !url.StartsWith("http://") && !url.StartsWith("https://"))
			url = "http://" + url;
		try
		{
			Process.Start(url);
		}
		catch (Exception x)
		{
			MessageDialogs.HandleException(x);
		}
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		// Setting isCancel first lets any download still running stop at its next progress report.
		isCancel = true;
		base.OnFormClosed(e);
		// Each cleanup step has its own try, so a failing handler, file delete or dispose does not
		// skip the steps after it.
		try
		{
			var h = this.Aborted;
			if (h != null)
				h();
		}
		catch { }
		try
		{
			if (outputPath != null)
				File.Delete(outputPath);
		}
		catch { }
		try
		{
			if (runner != null)
				runner.Dispose();
		}
		catch { }
	}

	/// <summary>
	/// Disabling the inputs also disables btnInstall, which is the signal HandleDownloadSuccessful
	/// uses to know the user has confirmed. The call then starts the install at once if the
	/// download is already done.
	/// </summary>
	private void btnInstall_Click(object sender, EventArgs e)
	{
		if (!chbAcceptConditions.Checked)
		{
			MessageDialogs.ShowWarning("You need to accept the toolchain license before installing");
			return;
		}
		this.installDirectory = txtInstallDir.Text;
		pbInstallProgress.Visible = true;
		btnInstall.Enabled = txtInstallDir.Enabled = chbAcceptConditions.Enabled = rbCurrentUser.Enabled = rbAllUsers.Enabled = false;
		HandleDownloadSuccessful();
	}

	private ToolchainInstaller runner;
	private bool success;

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.lblInstallDir = new System.Windows.Forms.Label();
		this.txtInstallDir = new FolderSelector();
		this.btnInstall = new System.Windows.Forms.Button();
		this.lblInstallStatus = new System.Windows.Forms.Label();
		this.chbAcceptConditions = new System.Windows.Forms.CheckBox();
		this.llblViewLicense = new System.Windows.Forms.LinkLabel();
		this.pbInstallProgress = new System.Windows.Forms.ProgressBar();
		this.rbCurrentUser = new System.Windows.Forms.RadioButton();
		this.rbAllUsers = new System.Windows.Forms.RadioButton();
		this.timer = new System.Windows.Forms.Timer(this.components);
		this.timer2 = new System.Windows.Forms.Timer(this.components);
		this.SuspendLayout();
		this.lblInstallDir.AutoSize = true;
		this.lblInstallDir.Location = new System.Drawing.Point(12, 16);
		this.lblInstallDir.Name = "lblInstallDir";
		this.lblInstallDir.Size = new System.Drawing.Size(103, 13);
		this.lblInstallDir.TabIndex = 0;
		this.lblInstallDir.Text = "Installation directory:";
		this.txtInstallDir.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.txtInstallDir.UseRemoteHost = false;
		this.txtInstallDir.Location = new System.Drawing.Point(121, 12);
		this.txtInstallDir.MinimumSize = new System.Drawing.Size(300, 20);
		this.txtInstallDir.ControlName = "fsInstallDir";
		this.txtInstallDir.RemoteHost = null;
		this.txtInstallDir.Size = new System.Drawing.Size(427, 24);
		this.txtInstallDir.TabIndex = 1;
		this.btnInstall.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		this.btnInstall.Location = new System.Drawing.Point(467, 42);
		this.btnInstall.Name = "btnInstall";
		this.btnInstall.Size = new System.Drawing.Size(81, 71);
		this.btnInstall.TabIndex = 6;
		this.btnInstall.Text = "&Install";
		this.btnInstall.UseVisualStyleBackColor = true;
		this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
		this.lblInstallStatus.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
		this.lblInstallStatus.AutoSize = true;
		this.lblInstallStatus.Location = new System.Drawing.Point(12, 95);
		this.lblInstallStatus.Name = "lblInstallStatus";
		this.lblInstallStatus.Size = new System.Drawing.Size(124, 13);
		this.lblInstallStatus.TabIndex = 3;
		this.lblInstallStatus.Text = "Downloading toolchain...";
		this.chbAcceptConditions.AutoSize = true;
		this.chbAcceptConditions.Location = new System.Drawing.Point(15, 42);
		this.chbAcceptConditions.Name = "chbAcceptConditions";
		this.chbAcceptConditions.Size = new System.Drawing.Size(336, 17);
		this.chbAcceptConditions.TabIndex = 2;
		this.chbAcceptConditions.Text = "I accept the GPLv3 license under which the toolchain is released:";
		this.chbAcceptConditions.UseVisualStyleBackColor = true;
		this.llblViewLicense.AutoSize = true;
		this.llblViewLicense.Location = new System.Drawing.Point(357, 43);
		this.llblViewLicense.Name = "llblViewLicense";
		this.llblViewLicense.Size = new System.Drawing.Size(65, 13);
		this.llblViewLicense.TabIndex = 3;
		this.llblViewLicense.TabStop = true;
		this.llblViewLicense.Text = "view license";
		this.llblViewLicense.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llblViewLicense_LinkClicked);
		this.pbInstallProgress.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
		this.pbInstallProgress.Location = new System.Drawing.Point(142, 90);
		this.pbInstallProgress.Maximum = 1000;
		this.pbInstallProgress.Name = "pbInstallProgress";
		this.pbInstallProgress.Size = new System.Drawing.Size(319, 23);
		this.pbInstallProgress.TabIndex = 6;
		this.pbInstallProgress.Visible = false;
		this.rbCurrentUser.AutoSize = true;
		this.rbCurrentUser.Checked = true;
		this.rbCurrentUser.Location = new System.Drawing.Point(15, 65);
		this.rbCurrentUser.Name = "rbCurrentUser";
		this.rbCurrentUser.Size = new System.Drawing.Size(148, 17);
		this.rbCurrentUser.TabIndex = 4;
		this.rbCurrentUser.TabStop = true;
		this.rbCurrentUser.Text = "Install for current user only";
		this.rbCurrentUser.UseVisualStyleBackColor = true;
		this.rbAllUsers.AutoSize = true;
		this.rbAllUsers.Location = new System.Drawing.Point(169, 65);
		this.rbAllUsers.Name = "rbAllUsers";
		this.rbAllUsers.Size = new System.Drawing.Size(108, 17);
		this.rbAllUsers.TabIndex = 5;
		this.rbAllUsers.Text = "Install for all users";
		this.rbAllUsers.UseVisualStyleBackColor = true;
		this.timer.Tick += new System.EventHandler(this.timer_Tick);
		this.AcceptButton = this.btnInstall;
		this.ClientSize = new System.Drawing.Size(560, 125);
		this.Controls.Add(this.rbAllUsers);
		this.Controls.Add(this.rbCurrentUser);
		this.Controls.Add(this.pbInstallProgress);
		this.Controls.Add(this.llblViewLicense);
		this.Controls.Add(this.chbAcceptConditions);
		this.Controls.Add(this.lblInstallStatus);
		this.Controls.Add(this.btnInstall);
		this.Controls.Add(this.txtInstallDir);
		this.Controls.Add(this.lblInstallDir);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Name = "WebToolchainInstallForm";
		this.Text = "Toolchain Installation";
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
