/*
 * A WPF wizard page where the user chooses how a Linux project's sources are reached: kept on
 * Windows and uploaded or mounted, kept on Linux and reached over direct SSH or a share, or given
 * as custom local and remote paths. The page creates one ControllerImpl and makes it both the
 * DataContext and the Controller used by the event handlers at the bottom. SetCommonSettings fills
 * the defaults from the host, the caller and an optional template. After that, every change to a
 * selection or path property re-runs UpdateSharedFolderStatus, which recomputes the verified local
 * and remote directories that CheckInputsAndReturnErrorIfAny and ExportCommonSettings read.
 * SetCommonSettings has to run before anything else, because it sets _RemoteHost, and
 * UpdateSharedFolderStatus does nothing while that is null. On advance, CommitPage validates the
 * mapping, may copy a fixed source folder to the host, and checks that the upload directory is
 * writable.
 */
using ZalmeZa.Commands;
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend;
using VisualGDB.Wizard.Linux;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
  /// <summary>
  /// Interaction logic for LinuxSourceDispositionNewPage.xaml
  /// </summary>
  internal partial class LinuxSourceDispositionNewPage : UserControl
  {
    public LinuxSourceDispositionNewPage(bool deleteDisappearedFiles, LinuxSourceDispositionPageControllerBase.DirectSSHHintMode directSSHHint = LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.CMake)
    {
      InitializeComponent();
      // The controller keeps this page as its control; the SSH hint is applied through the object
      // initializer, after the base constructor has run.
      var controller = new ControllerImpl(this, deleteDisappearedFiles) { DirectSSHHint = directSSHHint };
      // Bindings and the handlers below must talk to the same instance, so one object goes into
      // both DataContext and Controller.
      this.DataContext = Controller = controller;
    }

    /// <summary>
    /// Chains to the main constructor with the same values its defaults give: deleted files are not
    /// mirrored, and the hint is CMake.
    /// </summary>
    public LinuxSourceDispositionNewPage() :
        this(false, LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.CMake)
    {
    }

    public ControllerImpl Controller { get; }

    public class ControllerImpl : LinuxSourceDispositionPageControllerBase
    {
      /// <summary>
      /// Passes the page title to the base class. The deleteDisappearedFiles flag only takes effect
      /// later, in the upload record built by ExportCommonSettings.
      /// </summary>
      public ControllerImpl(UIElement control, bool deleteDisappearedFiles = false) :
        base(control, "Source code access")
      {
        _DeleteDisappearedFiles = deleteDisappearedFiles;
      }

      /// <summary>
      /// Set only when the local source directory cannot be changed. CommitPage then copies this
      /// folder to the chosen remote directory.
      /// </summary>
      string _FixedImportedSourceDir;
      /// <summary>
      /// Ensures PreparePage applies its default storage choice only on the first activation.
      /// </summary>
      bool _VisualsInitialized;
      /// <summary>
      /// The remote upload directory whose ownership was last fixed, so the writability check is
      /// skipped for it on later advances.
      /// </summary>
      string _LastCheckedDirectory;
      readonly bool _DeleteDisappearedFiles;

      /// <summary>
      /// Resets the page from scratch. Both Overridden flags are cleared, and the mode radio groups
      /// are refilled from the template or from defaults.
      /// </summary>
      public void SetCommonSettings(RemoteHostSettings host, string vsProjectFileDir, string vsProjectFileBase, string defaultLocalSourceDir, bool allowChangingLocalSourceDir, string fileMasks, bool supportsDirectAccess, LinuxUserProjectTemplate template = null)
      {
        DirectSSHModeSupported = supportsDirectAccess;
        LocalSourceDirectoryOverridden = RemoteSourceDirectoryOverridden = false;

        try
        {
          // With this flag set, UpdateSharedFolderStatus returns at once, so the many property
          // sets below don't each start a folder scan; the finally block clears it.
          _SuppressStateVisualization = true;

          var windowsShare = HostHelpers.GlobalServices.GetHostSettings(host, HostRoles.SourceSettings.DefaultSettings);

          // Masks from the template win and are joined with ';'. For example, ["*.c", "*.h"]
          // becomes "*.c;*.h". Otherwise the caller's masks are used, falling back to the
          // application default when they are null.
          if (template != null && template.ProjectSettings?.MainSourceTransferCommand?.FileMasks != null)
            fileMasks = string.Join(";", template.ProjectSettings.MainSourceTransferCommand.FileMasks.ToArray());
          else
            fileMasks = fileMasks ?? HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks;

          _RemoteHost = host;
          this.OnPropertyChanged("HostName");
          // Control must be a FrameworkElement, because its Resources are dereferenced directly.
          // The file-system accessor for this host is registered there.
          RemoteFSAccessor.RegisterFSAccessor((this.Control as FrameworkElement).Resources, host, null);

          _VSProjectDirectory = vsProjectFileDir;
          LocalSourceDirIsFixed = !allowChangingLocalSourceDir;
          // A fixed local directory ignores the caller's masks and uses a fixed list instead; the
          // same string is later passed as Excludes when the folder is copied in CommitPage.
          if (allowChangingLocalSourceDir)
            UploadedFileMasks = fileMasks;
          else
            UploadedFileMasks = "-*.opensdf;-*.sdf;-*.log;*";
          LocalSourceDirectory = defaultLocalSourceDir;

          // For example, if GetHomeDirectory returns "user" and vsProjectFileBase is "proj", both
          // paths become "/home/user/proj". Without direct access they become
          // "/opt/VisualGDB-Shared/proj".
          if (supportsDirectAccess)
            RemoteSourceDirectory = ManualRemotePath = "/home/" + HostHelpers.AppServices.HostConnectionFactory.GetHomeDirectory(_RemoteHost) + "/" + vsProjectFileBase;
          else
            RemoteSourceDirectory = ManualRemotePath = "/opt/VisualGDB-Shared/" + vsProjectFileBase;

          ManualLocalPath = defaultLocalSourceDir;

          if (allowChangingLocalSourceDir)
            _FixedImportedSourceDir = null;
          else
            _FixedImportedSourceDir = defaultLocalSourceDir;

          // Relocating the VS project is offered only when the local directory is fixed; otherwise
          // it is switched off and cannot be enabled.
          if (allowChangingLocalSourceDir)
            CanRelocateVSProject = RelocateVSProject = false;
          else
            CanRelocateVSProject = true;

          // Left unchanged when the host or its name is null.
          if (host != null && host.HostName != null)
            WindowsRecommended = !supportsDirectAccess;

          // Any failure while resolving the upload directory is swallowed, so
          // RemoteUploadDirectory and its expanded form may keep their earlier values.
          try
          {
            if (template != null && template.ProjectSettings?.MainSourceTransferCommand?.RemoteDirectory != null)
              RemoteUploadDirectory = template.ProjectSettings.MainSourceTransferCommand.RemoteDirectory;
            else
              RemoteUploadDirectory = HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.GetSettings(host?.HostName).DefaultSourceDirectory ?? VisualGDBProjectHelpers.SourceTransferAction.DefaultRemoteDirectory;

            RemoteUploadDirectoryExpanded = ExpandUnixStyleProjectDir(RemoteUploadDirectory, vsProjectFileDir);
          }
          catch
          {
          }

          // The template's settings are checked in this order: a direct-access directory, then a
          // transfer command, then mount info. The first one present picks the mode.
          if (template != null)
          {
            if (!template.ProjectSettings.DirectAccessDirectory.IsNullOrEmpty())
            {
              StoreOnLinux = UseDirectSSHAccess = true;
              RemoteSourceDirectory = template.ProjectSettings.DirectAccessDirectory;
            }
            else if (template.ProjectSettings?.MainSourceTransferCommand != null)
            {
              StoreOnWindows = UploadSources = true;
            }
            else if (template.ProjectSettings?.MountInfo != null)
            {
              switch (template.ProjectSettings.MountInfo.Mode)
              {
                case VisualGDBProjectHelpers.MountMode.SharedWindowsDirectory:
                  StoreOnWindows = MountWindowsFolder = true;
                  break;
                case VisualGDBProjectHelpers.MountMode.SharedUnixDirectory:
                  StoreOnLinux = MountLinuxFolder = true;
                  break;
                // Any other mount mode is treated as custom paths and takes both directories from
                // the template.
                default:
                  UseCustomPaths = true;
                  ManualLocalPath = template.ProjectSettings.MountInfo.LocalDirectory;
                  ManualRemotePath = template.ProjectSettings.MountInfo.RemoteDirectory;
                  break;
              }
            }
          }
          else if (UseLinuxSubsystem)
          {
            // The remote path is the WSL form of the local path. It falls back to the local path
            // itself when there is no share or the translation returns null.
            UseCustomPaths = true;
            ManualLocalPath = _FixedImportedSourceDir ?? _VSProjectDirectory;
            ManualRemotePath = windowsShare?.WindowsPathToWSL(ManualLocalPath) ?? ManualLocalPath;
          }
        }
        finally
        {
          // Visualization is turned back on first, so the default selections below each trigger a
          // revalidation through OnPropertyChanged.
          _SuppressStateVisualization = false;
          // Each radio group ends with a choice: Windows storage, upload over mount, and Linux
          // mount over direct SSH, when nothing else was picked.
          if (!StoreOnLinux && !StoreOnWindows && !UseCustomPaths)
            StoreOnWindows = true;
          if (!UploadSources && !MountWindowsFolder)
            UploadSources = true;
          if (!UseDirectSSHAccess && !MountLinuxFolder)
            MountLinuxFolder = true;
        }

        UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
      }

      /// <summary>
      /// Turns the verified state into LinuxSourceDispositionSettings. vsProjectDir may be replaced
      /// with the verified local directory when the project is relocated.
      /// </summary>
      public VisualGDB.Wizard.Linux.LinuxSourceDispositionSettings ExportCommonSettings(ref string vsProjectDir)
      {
        LinuxSourceDispositionSettings rv = new LinuxSourceDispositionSettings();

        if (StoreOnLinux && RelocateVSProject && _VerifiedLocalDirectory != null)
          vsProjectDir = _VerifiedLocalDirectory;

        // The comparison ignores case, so "C:\Src" and "c:\src" count as equal, and no alternative
        // local directory is recorded for them.
        if (_VerifiedLocalDirectory != null && string.Compare(_VSProjectDirectory, _VerifiedLocalDirectory, true) != 0)
          rv.AlternativeSourceDirectory_Local = _VerifiedLocalDirectory;
        rv.AlternativeBuildDirectoryEncodedWithVars = null;


        rv.UnexpandedRemoteSourceDirectory = _VerifiedRemoteDirectory;

        var localDir = _VerifiedLocalDirectory;
        // The local path is stored as "$(ProjectDir)" when it matches the project directory. For
        // example, verified "C:\P" against "c:\p" gives "$(ProjectDir)". A null vsProjectDir falls
        // back to the stored project directory.
        if (string.Compare(localDir, vsProjectDir ?? _VSProjectDirectory, true) == 0)
          localDir = "$(ProjectDir)";

        // Exactly one record is written: an upload, a direct-access directory, or a mount. The
        // mount branch also covers custom paths, which get Manual mode.
        if (StoreOnWindows && UploadSources)
        {
          rv.SourceTransferRecord = new VisualGDBProjectHelpers.SourceTransferAction()
          {
            FileMasks = (UploadedFileMasks ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            IncludeSubdirectories = true,
            LocalDirectory = localDir,
            RemoteDirectory = RemoteUploadDirectory,
            TransferNewFilesOnly = true,
            RemoteHost = _RemoteHost,
            DeleteDisappearedFiles = _DeleteDisappearedFiles
          };
        }
        else if (StoreOnLinux && UseDirectSSHAccess)
        {
          rv.RemoteDirectoryForDirectAccess = RemoteSourceDirectory;
        }
        else
        {
          rv.MountRecord = new VisualGDBProjectHelpers.MountedDirectoryEntry()
          {
            LocalDirectory = localDir,
            RemoteDirectory = _VerifiedRemoteDirectory,
            Mode = StoreOnWindows ? VisualGDBProjectHelpers.MountMode.SharedWindowsDirectory : StoreOnLinux ? VisualGDBProjectHelpers.MountMode.SharedUnixDirectory : VisualGDBProjectHelpers.MountMode.Manual,
            RemoteHost = _RemoteHost
          };
        }

        return rv;
      }

      /// <summary>
      /// Source and destination of the last copy that succeeded, so going forward again with
      /// unchanged paths does not copy a second time.
      /// </summary>
      CopyOperationResult _LastCopyResult;

      class CopyOperationResult
      {
        public string SourceWindowsDir;
        public string DestinationLinuxDir;
      }

      protected override void OnPropertyChanged(string name)
      {
        base.OnPropertyChanged(name);
        // Only these properties start a revalidation. Setting any other property, such as
        // UploadedFileMasks or RemoteUploadDirectoryExpanded, just notifies bindings.
        switch (name)
        {
          case "StoreOnWindows":
          case "StoreOnLinux":
          case "UseCustomPaths":
          case "LocalSourceDirectory":
          case "ManualLocalPath":
          case "UploadSources":
          case "RemoteUploadDirectory":
          case "UseDirectSSHAccess":
          case "RemoteSourceDirectory":
          case "MountWindowsFolder":
          case "ManualRemotePath":
          case "MountLinuxFolder":
            UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
            break;
        }
      }

      public override string CheckInputsAndReturnErrorIfAny()
      {
        // Direct SSH and upload mode need no verified pair. Every other mode needs both a verified
        // local and a verified remote directory.
        if (StoreOnLinux && UseDirectSSHAccess)
          return null;

        if (!StoreOnWindows && !StoreOnLinux && !UseCustomPaths)
          return "Please specify where to keep source files";
        if ((!StoreOnWindows || !UploadSources) && (_VerifiedLocalDirectory == null || _VerifiedRemoteDirectory == null))
          return "Please select valid local and remote source directories.";
        return null;
      }

      public override void PreparePage(PageBase.ActivationMode activationMode)
      {
        base.PreparePage(activationMode);

        // Runs once, on the first real activation, and not for the Linux subsystem. It picks
        // direct SSH when the host supports it and Windows storage otherwise.
        if (!_VisualsInitialized && activationMode == PageBase.ActivationMode.Activate && !UseLinuxSubsystem)
        {
          if (DirectSSHModeSupported)
            StoreOnLinux = UseDirectSSHAccess = true;
          else
            StoreOnWindows = true;
          _VisualsInitialized = true;

          UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
        }
      }

      /// <summary>
      /// Replaces $(ProjectDirUnixStyle) with the normalized VS project directory. A null input
      /// stays null.
      /// </summary>
      private string ExpandCommonVariables(string dir)
      {
        dir = dir?.Replace("$(ProjectDirUnixStyle)", BuildVariableResolver.NormalizePath(_VSProjectDirectory));
        return dir;
      }

      public override void CommitPage(PageBase.CommitMode commitMode)
      {
        if (commitMode == PageBase.CommitMode.Advance && !UseLinuxSubsystem)
        {
          // Validation runs unless both storage flags are set. A failure throws, so the base
          // commit and the copy below never run.
          if (!StoreOnWindows || !StoreOnLinux)
            UpdateSharedFolderStatus(FolderValidationMode.ValidateAndThrow);
        }

        base.CommitPage(commitMode);

        if (commitMode == PageBase.CommitMode.Advance && _FixedImportedSourceDir != null && !UseLinuxSubsystem)
        {
          // Stays null when the sources are kept on Windows and mounted, or given as custom paths;
          // no copy happens then.
          string destinationDir = null;
          if (StoreOnWindows && UploadSources)
            destinationDir = ExpandCommonVariables(RemoteUploadDirectory);
          else if (StoreOnLinux)
            destinationDir = ExpandCommonVariables(RemoteSourceDirectory);

          if (destinationDir != null)
          {
            // The copy runs only if no earlier copy succeeded, or if its source or destination has
            // changed.
            if (_LastCopyResult == null ||
              _LastCopyResult.SourceWindowsDir != _FixedImportedSourceDir ||
              _LastCopyResult.DestinationLinuxDir != destinationDir)
            {
              using (var engine = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_RemoteHost, AccessFlags8.None, null))
              {
                // Uploads the fixed folder to the destination and always overwrites.
                // UploadedFileMasks is parsed on ';' and passed as Excludes.
                var op = new DeploymentPlan()
                {
                  Source = SyncDirection.Upload,
                  Target = _FixedImportedSourceDir,
                  Destination = destinationDir,
                  OverwriteTrigger = ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always,
                  Excludes = PathMask.ParseList(UploadedFileMasks, true, ';')
                };

                engine.RunSync(new[] { op }, null, "Deploying Linux project...", null, false);

                // Recorded only after RunSync returns. If it throws, the copy is tried again on
                // the next advance.
                _LastCopyResult = new CopyOperationResult() { SourceWindowsDir = _FixedImportedSourceDir, DestinationLinuxDir = destinationDir };
              }
            }
          }
        }

        if (commitMode == PageBase.CommitMode.Advance && StoreOnWindows && UploadSources)
        {
          var remoteDirToVerify = ExpandUnixStyleProjectDir(RemoteUploadDirectory, _VSProjectDirectory);

          // Skipped while unresolved variables ('$') remain in the path, or when this directory
          // was already fixed.
          if (remoteDirToVerify.IndexOf('$') == -1 && remoteDirToVerify != _LastCheckedDirectory)
          {
            using (var engine = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_RemoteHost, AccessFlags8.None, null))
            {
              if (!PermissionChecker.IsWritable(engine, remoteDirToVerify))
              {
                var diagnostics = PermissionChecker.GetPermissions(engine, remoteDirToVerify);
                // With no diagnostics text, or when the report is to be skipped, the user just
                // decides. Answering No cancels the advance. Answering Yes continues, but the
                // directory is not remembered, so the same question comes back next time.
                if (string.IsNullOrEmpty(diagnostics.Text) || diagnostics.SkipReport)
                {
                  if (!MessageDialogs.AskYesNo("The {0} directory is not writable. Ignore and continue?", new object[] { remoteDirToVerify }))
                    throw new OperationCanceledException();
                }
                else
                {
                  // A missing package name is shown as "(unknown)". Closing the dialog without OK
                  // cancels the advance.
                  using (var dlg = new OwnershipDialog(diagnostics.Text, string.IsNullOrEmpty(diagnostics.Package) ? "(unknown)" : diagnostics.Package))
                  {
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                      throw new OperationCanceledException();
                    PermissionChecker.ApplyOwnership(engine, remoteDirToVerify, diagnostics, dlg.EnteredText);
                    // Stored only after ownership was applied, so later advances skip the check
                    // for this directory.
                    _LastCheckedDirectory = remoteDirToVerify;
                  }
                }
              }
            }
          }
        }
      }

      private void UpdateSharedFolderStatus(FolderValidationMode mode = FolderValidationMode.ScanDatabaseSilently)
      {
        // Does nothing during SetCommonSettings or before a host is set.
        if (_SuppressStateVisualization || _RemoteHost == null)
          return;
        // Both verified directories are cleared first, so a result from the mode that was active
        // before cannot linger.
        _VerifiedLocalDirectory = _VerifiedRemoteDirectory = null;

        if (StoreOnWindows)
        {
          if (UploadSources)
            UpdateFolderMappingForTransferMode(LocalSourceDirectory, RemoteUploadDirectoryExpanded, RemoteUploadDirectory);
          else
            UpdateFolderMappingForWindowsShare(mode, LocalSourceDirectory);
        }
        else if (StoreOnLinux)
        {
          if (UseDirectSSHAccess)
            UpdateFolderMappingForDirectAccess(RemoteSourceDirectory);
          else
            UpdateFolderMappingForSambaShare(mode, RemoteSourceDirectory);
        }
        else
          UpdateFolderMappingForManualMode(mode, ManualLocalPath, ManualRemotePath);
        // Raised after every recomputation, because the verified pair is what
        // CheckInputsAndReturnErrorIfAny reads.
        RaiseInputsValidChangedEvent();
      }

      #region Properties

      bool _WindowsRecommended;
      /// <summary>
      /// Each setter stores the value and raises OnPropertyChanged without comparing it to the old
      /// one, so setting the same value again still notifies and may revalidate.
      /// </summary>
      public bool WindowsRecommended { get { return _WindowsRecommended; } set { _WindowsRecommended = value; OnPropertyChanged("WindowsRecommended"); } }
      bool _CanRelocateVSProject;
      public bool CanRelocateVSProject { get { return _CanRelocateVSProject; } set { _CanRelocateVSProject = value; OnPropertyChanged("CanRelocateVSProject"); } }
      bool _LocalSourceDirIsFixed;
      public bool LocalSourceDirIsFixed { get { return _LocalSourceDirIsFixed; } set { _LocalSourceDirIsFixed = value; OnPropertyChanged("LocalSourceDirIsFixed"); } }

      bool _StoreOnWindows;
      public bool StoreOnWindows { get { return _StoreOnWindows; } set { _StoreOnWindows = value; OnPropertyChanged("StoreOnWindows"); } }
      bool _StoreOnLinux;
      public bool StoreOnLinux { get { return _StoreOnLinux; } set { _StoreOnLinux = value; OnPropertyChanged("StoreOnLinux"); } }
      string _LocalSourceDirectory;
      public string LocalSourceDirectory { get { return _LocalSourceDirectory; } set { _LocalSourceDirectory = value; OnPropertyChanged("LocalSourceDirectory"); } }
      bool _LocalSourceDirectoryOverridden;
      public bool LocalSourceDirectoryOverridden { get { return _LocalSourceDirectoryOverridden; } set { _LocalSourceDirectoryOverridden = value; OnPropertyChanged("LocalSourceDirectoryOverridden"); } }
      string _UploadedFileMasks;
      public string UploadedFileMasks { get { return _UploadedFileMasks; } set { _UploadedFileMasks = value; OnPropertyChanged("UploadedFileMasks"); } }
      bool _UploadSources;
      public bool UploadSources { get { return _UploadSources; } set { _UploadSources = value; OnPropertyChanged("UploadSources"); } }
      bool _MountWindowsFolder;
      public bool MountWindowsFolder { get { return _MountWindowsFolder; } set { _MountWindowsFolder = value; OnPropertyChanged("MountWindowsFolder"); } }
      string _RemoteUploadDirectory;
      public string RemoteUploadDirectory { get { return _RemoteUploadDirectory; } set { _RemoteUploadDirectory = value; OnPropertyChanged("RemoteUploadDirectory"); } }
      string _RemoteUploadDirectoryEncoded;
      /// <summary>
      /// Holds RemoteUploadDirectory with the project directory expanded. SetCommonSettings
      /// computes it, and the upload-mode check in UpdateSharedFolderStatus uses it.
      /// </summary>
      public string RemoteUploadDirectoryExpanded { get { return _RemoteUploadDirectoryEncoded; } set { _RemoteUploadDirectoryEncoded = value; OnPropertyChanged("RemoteUploadDirectoryExpanded"); } }
      bool _RemoteSourceDirectoryOverridden;
      public bool RemoteSourceDirectoryOverridden { get { return _RemoteSourceDirectoryOverridden; } set { _RemoteSourceDirectoryOverridden = value; OnPropertyChanged("RemoteSourceDirectoryOverridden"); } }
      string _RemoteSourceDirectory;
      public string RemoteSourceDirectory { get { return _RemoteSourceDirectory; } set { _RemoteSourceDirectory = value; OnPropertyChanged("RemoteSourceDirectory"); } }

      bool _UseDirectSSHAccess;
      public bool UseDirectSSHAccess { get { return _UseDirectSSHAccess; } set { _UseDirectSSHAccess = value; OnPropertyChanged("UseDirectSSHAccess"); } }
      bool _MountLinuxFolder;
      public bool MountLinuxFolder { get { return _MountLinuxFolder; } set { _MountLinuxFolder = value; OnPropertyChanged("MountLinuxFolder"); } }

      bool _RelocateVSProject;
      public bool RelocateVSProject { get { return _RelocateVSProject; } set { _RelocateVSProject = value; OnPropertyChanged("RelocateVSProject"); } }

      bool _UseCustomPaths;
      public bool UseCustomPaths { get { return _UseCustomPaths; } set { _UseCustomPaths = value; OnPropertyChanged("UseCustomPaths"); } }
      string _ManualLocalPath;
      public string ManualLocalPath { get { return _ManualLocalPath; } set { _ManualLocalPath = value; OnPropertyChanged("ManualLocalPath"); } }
      string _ManualRemotePath;
      public string ManualRemotePath { get { return _ManualRemotePath; } set { _ManualRemotePath = value; OnPropertyChanged("ManualRemotePath"); } }


      #endregion

      /// <summary>
      /// With a valid target, the shared-folder manager opens with this folder and host selected.
      /// Otherwise the path mapper is asked to share the folder. Either way the status is refreshed
      /// afterwards.
      /// </summary>
      internal void SetupWindowsShare(WizardMountSetupControl.SetupEventArgs e)
      {
        if (e.TargetDirectoryIsValid)
        {
          var frm = new SharedFolderManagerForm();
          // The selection is made in the Shown handler, so it runs once the form is on screen.
          frm.Shown += (s, e2) =>
          {
            frm.SelectFolderAndHost(LocalSourceDirectory, _RemoteHost);
          };
          frm.ShowDialog();
          UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
        }
        else
        {
          if (HostHelpers.AppServices.HostConnectionFactory.PathMapper.ShareFolder(LocalSourceDirectory, _RemoteHost))
          {
            UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
            // The test-completed message appears only when diagnostics are enabled, and only after
            // sharing succeeded.
            if (HostHelpers.AppServices.ShowDiagnostics)
              MessageDialogs.ShowTestCompleted();
          }
        }
      }

      /// <summary>
      /// Same flow as SetupWindowsShare, but for the remote source directory: the manager selects
      /// the mounted folder, or the mapper configures a Linux share.
      /// </summary>
      internal void SetupLinuxShare(WizardMountSetupControl.SetupEventArgs e)
      {
        if (e.TargetDirectoryIsValid)
        {
          var frm = new SharedFolderManagerForm();
          frm.Shown += (s, e2) =>
          {
            frm.SelectMountedFolder(_RemoteHost, RemoteSourceDirectory);
          };
          frm.ShowDialog();
          UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
        }
        else
        {
          if (HostHelpers.AppServices.HostConnectionFactory.PathMapper.ConfigureLinuxShare(RemoteSourceDirectory, _RemoteHost))
          {
            UpdateSharedFolderStatus(FolderValidationMode.ScanDatabaseSilently);
            if (HostHelpers.AppServices.ShowDiagnostics)
              MessageDialogs.ShowTestCompleted();
          }
        }
      }
    }

    private void DirectSSH_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      // Opens the help topic on setting up direct SSH access.
      HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.DirectSSHSetup);
    }

    private void SetupWindowsShare(object sender, WizardMountSetupControl.SetupEventArgs e)
    {
      // Forwards the setup control's event to the controller, which holds the paths and the host.
      Controller.SetupWindowsShare(e);
    }

    private void SetupLinuxShare(object sender, WizardMountSetupControl.SetupEventArgs e)
    {
      Controller.SetupLinuxShare(e);
    }
  }
}
