/*
 * Builds the base controller for wizard pages that choose how Windows-side sources reach a Linux
 * host, and exposes the chosen layout to bindings through FolderMapping. Derived pages pick one of
 * the UpdateFolderMapping methods (direct SSH access, a Linux share seen from Windows, a Windows
 * share mounted on Linux, a manual mapping or file transfer). Each method builds a MappingLayout
 * for the visualizer, and all but the direct-access one record the directory pair in
 * _VerifiedLocalDirectory and _VerifiedRemoteDirectory. The share and manual variants run a
 * validation through the host's path mapper first. In ValidateAndThrow mode, a failed validation
 * shows the collected log and cancels with OperationCanceledException unless the user chooses
 * Ignore. Every settable property raises OnPropertyChanged so the bound view refreshes.
 */
using System;
using System.IO;
using ZalmeZa.Commands;
using VisualGDB;
using System.Windows.Forms;
using System.Windows;
using VisualGDB.Mount_Manager;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
    internal class LinuxSourceDispositionPageControllerBase : WPFWizardPageController
    {
        /// <summary>
        /// Null when no remote host has been assigned yet.
        /// </summary>
        public string HostName { get { return _RemoteHost?.HostName; } }
        public string WindowsHostName { get { return Environment.MachineName; } }
        public string ProductName { get { return "VisualKernel"; } }
        /// <summary>
        /// False when no host is set, because a null transport never equals LinuxSubsystem.
        /// </summary>
        public bool UseLinuxSubsystem { get { return _RemoteHost?.Transport == TransportType.LinuxSubsystem; } }

        public DirectSSHHintMode DirectSSHHint { get { return _DirectSSHHint; } set { _DirectSSHHint = value; OnPropertyChanged("DirectSSHHint"); } }
        public WpfWizardPageAdapter ToLegacyPage() { return new WpfWizardPageAdapter(this); }

        public bool DirectSSHModeSupported { get { return _DirectSSHModeSupported; } set { _DirectSSHModeSupported = value; OnPropertyChanged("DirectSSHModeSupported"); } }

        public FolderMappingVisualizer.MappingLayout FolderMapping { get { return _FolderMapping; } set { _FolderMapping = value; OnPropertyChanged("FolderMapping"); } }
        public bool AllowStoringFilesRemotely { get { return _AllowStoringFilesRemotely; } set { _AllowStoringFilesRemotely = value; OnPropertyChanged("AllowStoringFilesRemotely"); } }
        bool _AllowStoringFilesRemotely = true;

        protected LinuxSourceDispositionPageControllerBase(System.Windows.UIElement control, string title) : base(control, title) { }

        protected void ShowMappingValidationErrorForm(string[] log)
        {
            DetailedErrorDialog bx = new DetailedErrorDialog("Path Mapping Validation Failed", "VisualKernel has attempted to test your folder mapping by creating a temporary file and accessing it from Linux.", null, null, log, null, new string[0]);
            // Any answer other than Ignore aborts the caller with OperationCanceledException. On
            // Ignore this returns, and the caller goes on to store a MappingMode.None layout.
            if (bx.ShowModal() != DialogResult.Ignore)
                throw new OperationCanceledException();
        }

        protected void UpdateFolderMappingForDirectAccess(string directory)
        {
            FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, "Visual Studio", directory, FolderMappingVisualizer.MappingMode.SCPDirect);
        }

        protected void UpdateFolderMappingForSambaShare(FolderValidationMode mode, string linuxPath)
        {
            DetailedErrorDialog.OutputBuffer evb = new DetailedErrorDialog.OutputBuffer();
            // Starts from the current LocalMountPoint and is passed by ref, so the validator can
            // replace it. The finally block writes it back, and it is null after a failed
            // validation even when the error dialog throws.
            string verificationDir = this.LocalMountPoint;
            try
            {
                SharedUnixFolder sf;
                // The flag passed is true only in ValidateAndThrow mode. Validator output is
                // gathered in evb so the error dialog can show it.
                if (!HostHelpers.AppServices.HostConnectionFactory.PathMapper.ValidateUnixShare(_RemoteHost, linuxPath, ref verificationDir, mode == FolderValidationMode.ValidateAndThrow, out sf, evb.OnOutput))
                {
                    verificationDir = null;

                    if (mode == FolderValidationMode.ValidateAndThrow)
                        ShowMappingValidationErrorForm(evb.Lines);

                    FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, null, linuxPath, FolderMappingVisualizer.MappingMode.None);
                }
                else
                {
                    _VerifiedLocalDirectory = verificationDir;
                    _VerifiedRemoteDirectory = linuxPath;
                    try
                    {
                        // Strips the share root from the requested path, for example
                        // "/home/u/proj/src" under share folder "/home/u" gives "proj/src". If
                        // linuxPath is shorter than the share path, Substring throws and the catch
                        // below stores an error layout.
                        string subfolder = linuxPath.Substring(sf.FolderPath.Length).TrimStart('/');
                        string netpath = sf.LocalNetworkDrive;
                        // When the share has no mapped drive letter, a UNC path "\\host\share"
                        // built from the host name stands in for it.
                        if (string.IsNullOrEmpty(netpath)) netpath = string.Format(@"\\{0}\{1}", _RemoteHost.HostName, sf.ShareName);

                        FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, netpath, sf.FolderPath, subfolder, FolderMappingVisualizer.MappingMode.SharedLin);
                    }
                    catch (Exception ex)
                    {
                        FolderMapping = new FolderMappingVisualizer.MappingLayout(ex);
                    }
                }
            }
            finally
            {
                LocalMountPoint = verificationDir;
            }

        }

        /// <summary>
        /// Replaces the macro with the Unix-style form of the project directory. The path is
        /// returned unchanged when the macro is absent or vsProjectDir is null.
        /// </summary>
        public static string ExpandUnixStyleProjectDir(string remotePath, string vsProjectDir)
        {
            if (remotePath.Contains("$(ProjectDirUnixStyle)") && vsProjectDir != null)
                remotePath = remotePath.Replace("$(ProjectDirUnixStyle)", BuildVariableExpander.ToUnixPath(vsProjectDir));
            return remotePath;
        }

        protected void UpdateFolderMappingForManualMode(FolderValidationMode mode, string windowsDir, string linuxDir)
        {
            DetailedErrorDialog.OutputBuffer evb = new DetailedErrorDialog.OutputBuffer();
            // The pair is recorded before testing, so it stays set even if the test fails and the
            // user picks Ignore.
            _VerifiedLocalDirectory = windowsDir;
            _VerifiedRemoteDirectory = linuxDir;

            // Silent mode skips the mapping test entirely; only ValidateAndThrow probes the host.
            if (mode == FolderValidationMode.ValidateAndThrow && !HostHelpers.AppServices.HostConnectionFactory.PathMapper.TestMapping(_RemoteHost, _VerifiedLocalDirectory, _VerifiedRemoteDirectory, evb.OnOutput))
            {
                evb.AddLine("");
                evb.AddLine("Note that in the manual mode you need to connect the following paths yourself:");
                evb.AddLine("Local path: " + _VerifiedLocalDirectory);
                evb.AddLine("Remote path: " + _VerifiedRemoteDirectory);
                evb.AddLine("");
                evb.AddLine("Please refer to Linux documentation for details or select an automatic mode.");
                ShowMappingValidationErrorForm(evb.Lines);
            }

            // A Manual layout is stored whether or not the test ran or passed.
            FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, windowsDir, linuxDir, FolderMappingVisualizer.MappingMode.Manual);
        }

        protected void UpdateFolderMappingForTransferMode(string windowsDir, string effectiveLinuxDir, string linuxDir)
        {
            DetailedErrorDialog.OutputBuffer evb = new DetailedErrorDialog.OutputBuffer();
            _VerifiedLocalDirectory = windowsDir;
            _VerifiedRemoteDirectory = linuxDir;
            // No validation happens here. The layout shows effectiveLinuxDir, while linuxDir is
            // what gets recorded as the verified remote directory.
            FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, windowsDir, effectiveLinuxDir, FolderMappingVisualizer.MappingMode.SCP);
        }

        protected enum FolderValidationMode { ScanDatabaseSilently, ValidateAndThrow }

        protected void UpdateFolderMappingForWindowsShare(FolderValidationMode mode, string windowsDir)
        {
            DetailedErrorDialog.OutputBuffer evb = new DetailedErrorDialog.OutputBuffer();
            // Mirrors the Samba case, but the mount point being verified and written back is the
            // Linux-side RemoteMountPoint.
            string verificationDir = this.RemoteMountPoint;
            try
            {
                VisualGDB.Mount_Manager.SharedWindowsFolder linSf;
                if (!HostHelpers.AppServices.HostConnectionFactory.PathMapper.ValidateWindowsShare(_RemoteHost, windowsDir, ref verificationDir, mode == FolderValidationMode.ValidateAndThrow, out linSf, evb.OnOutput))
                {
                    verificationDir = null;

                    if (mode == FolderValidationMode.ValidateAndThrow)
                        ShowMappingValidationErrorForm(evb.Lines);

                    FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, windowsDir, null, FolderMappingVisualizer.MappingMode.None);
                }
                else
                {
                    _VerifiedRemoteDirectory = verificationDir;
                    _VerifiedLocalDirectory = windowsDir;
                    try
                    {
                        // The part of windowsDir below the shared Windows folder, for example
                        // "C:\work\proj\src" under "C:\work" gives "proj\src".
                        string sub = windowsDir.Substring(linSf.FolderPath.Length).TrimStart('\\');
                        // Cuts the same number of characters off the Linux path to get the mount
                        // root. With "/mnt/work/proj/src" (18 chars) minus "proj\src" (8) this
                        // leaves "/mnt/work/", trimmed to "/mnt/work". It relies on the Windows
                        // and Linux tails having equal length.
                        string linPath = verificationDir.Substring(0, verificationDir.Length - sub.Length).TrimEnd('/');
                        FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, linSf.FolderPath, linPath, sub, FolderMappingVisualizer.MappingMode.SharedWin);
                    }
                    catch (Exception ex)
                    {
                        FolderMapping = new FolderMappingVisualizer.MappingLayout(ex);
                    }
                }
            }
            finally
            {
                // Null after a failed validation, so the view clears the mount point.
                RemoteMountPoint = verificationDir;
            }
        }

        public enum DirectSSHHintMode { CMake, Kernel }
        protected RemoteHostSettings _RemoteHost;
        protected string _VSProjectDirectory;
        string _RemoteMountPoint;
        public string RemoteMountPoint { get { return _RemoteMountPoint; } set { _RemoteMountPoint = value; OnPropertyChanged("RemoteMountPoint"); } }
        string _LocalMountPoint;
        public string LocalMountPoint { get { return _LocalMountPoint; } set { _LocalMountPoint = value; OnPropertyChanged("LocalMountPoint"); } }

        /// <summary>
        /// Set by each UpdateFolderMapping method except the direct-access one, and kept even when
        /// the layout ends up in error.
        /// </summary>
        protected string _VerifiedLocalDirectory;
        protected string _VerifiedRemoteDirectory;

        DirectSSHHintMode _DirectSSHHint;
        bool _DirectSSHModeSupported;
        FolderMappingVisualizer.MappingLayout _FolderMapping;
        protected bool _SuppressStateVisualization;
    }
}
