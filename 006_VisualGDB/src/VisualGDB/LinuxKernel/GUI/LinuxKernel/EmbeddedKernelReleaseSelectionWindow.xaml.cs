/*
 * Shows a modal dialog where the user either installs a pre-built kernel for the target's embedded
 * distro or picks a machine to build one from sources. Constructing the controller starts a
 * background thread. That thread merges already-installed releases and catalog packages with the
 * same distro ID into one list keyed by kernel version, and it publishes the list and status
 * through change-notifying properties. When OK is clicked, Complete either records the chosen
 * build host or runs the installation of the selected entry as a reported multi-step task. Run
 * then returns that stored Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using VisualGDB.WPF.LinuxKernel;
using MeldeTia.Tools;

namespace VisualGDB.LinuxKernel.GUI.LinuxKernel
{
    /// <summary>
    /// Interaction logic for EmbeddedKernelReleaseSelectionWindow.xaml
    /// </summary>
    partial class EmbeddedKernelReleaseSelectionWindow : Window
    {
        /// <summary>
        /// Controller is assigned before InitializeComponent, so it already exists while the XAML
        /// content is being loaded.
        /// </summary>
        public EmbeddedKernelReleaseSelectionWindow(Parameters parameters)
        {
            Controller = new ControllerImpl(parameters);
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
        }
        public ControllerImpl Controller { get; }

        /// <summary>
        /// The dialog result is null or false when the window is closed or cancelled, and both
        /// become OperationCanceledException. A Result is returned only after OK succeeded, which
        /// means Complete finished without throwing.
        /// </summary>
        public static Result Run(Parameters parameters)
        {
            var wnd = new EmbeddedKernelReleaseSelectionWindow(parameters);
            if (!(HostHelpers.ShowWindowDialog(wnd) ?? false))
                throw new OperationCanceledException();

            return wnd.Controller.Result;
        }

        /// <summary>
        /// Holds the dialog state and does the work. It is built once per window and owns the
        /// thread that fills the kernel list.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            ExistingKernelWrapper[] _ExistingKernels;
            ExistingKernelWrapper _SelectedKernel;
            BasicStatusMessage _UpdateStatus;
            Parameters _Parameters;
            string _DistroID;
            ZalmeZa.Commands.RemoteHostSettings _BuildMachine;

            public ControllerImpl(Parameters parameters)
            {
                _Parameters = parameters;
                _DistroID = parameters.Builder.DistroID;
                Prompt = $"The '{parameters.Target.HostName}' machine is running {parameters.Distro.Name} - an embedded Linux distro that does not ship debuggable kernel images. {ProductName} can try installing a pre-built kernel from Dravidor servers, or build one from sources. ";
                UpdateStatus = new BasicStatusMessage("Loading...");

                // Loading runs off the calling thread so the window can appear at once.
                // UpdateStatus shows "Loading..." until the first phase finishes.
                new Thread(UpdateThreadBody).Start();
            }

            public ExistingKernelWrapper[] ExistingKernels { get => _ExistingKernels; set { _ExistingKernels = value; OnPropertyChanged(nameof(ExistingKernels)); } }

            public ExistingKernelWrapper SelectedKernel { get => _SelectedKernel; set { _SelectedKernel = value; OnPropertyChanged(nameof(SelectedKernel)); } }

            public BasicStatusMessage UpdateStatus { get => _UpdateStatus; set { _UpdateStatus = value; OnPropertyChanged(nameof(UpdateStatus)); } }

            public string Prompt { get; }

            public string ProductName => "VisualKernel";

            bool _InstallPrebuiltKernel = true;
            public bool InstallPrebuiltKernel
            {
                get => _InstallPrebuiltKernel;
                set
                {
                    _InstallPrebuiltKernel = value;
                    OnPropertyChanged(nameof(InstallPrebuiltKernel));
                    OnPropertyChanged(nameof(BuildKernelFromSources));
                }
            }

            public bool BuildKernelFromSources { get => !InstallPrebuiltKernel; set => InstallPrebuiltKernel = !value; }

            public ZalmeZa.Commands.RemoteHostSettings BuildMachine { get => _BuildMachine; set { _BuildMachine = value; OnPropertyChanged(nameof(BuildMachine)); } }

            /// <summary>
            /// Runs in two phases. Installed releases are gathered first, then catalog packages
            /// whose versions are not yet in the map. For example, with 5.4 installed and 5.4 and
            /// 5.10 in the catalog, the list holds the local 5.4 entry and a downloadable 5.10
            /// entry.
            /// </summary>
            void UpdateThreadBody()
            {
                try
                {
                    var map = new Dictionary<KernelVersion, ExistingKernelWrapper>();
                    var repo = new KernelReleaseStore(TargetController.Create());
                    foreach (var refer in repo.GetReleaseReferences())
                    {
                        // A cheap check on the reference comes first. The opened release's own
                        // distro ID is then compared again before it is used.
                        if (refer.RelatedEmbeddedDistroID != _DistroID)
                            continue;

                        var release = repo.OpenInstalledRelease(refer.Version, false);
                        if (release?.RelatedEmbeddedDistroID != _DistroID)
                            continue;

                        // Installed releases without installation instructions are left out of the
                        // list.
                        if (release.InstallationInstructions != null)
                            map[release.Version] = new ExistingKernelWrapper(release);
                    }

                    UpdateStatus = new BasicStatusMessage("Checking package catalog...");

                    foreach (var p in PackageCatalogManager.GetPackageCatalog(false, PackageCatalogManager.CatalogFlags.Kernel).Packages.OfType<DownloadablePackageCatalog.EmbeddedKernelSummary>())
                    {
                        if (p.EmbeddedDistroID != _DistroID)
                            continue;

                        var version = KernelVersionMapper.ExtractKernelVersion(p);
                        // An installed release already in the map wins over a catalog package of
                        // the same version, so that kernel is not downloaded again.
                        if (!map.ContainsKey(version))
                        {
                            map[version] = new ExistingKernelWrapper(p);
                        }
                    }

                    // With nothing found, ExistingKernels stays unset and the radio choice flips
                    // to building from sources.
                    if (map.Count == 0)
                    {
                        UpdateStatus = new BasicStatusMessage(StatusReportType.Hint, $"No pre-built kernels found for {_Parameters.Distro}. Please try building one from sources.");
                        BuildKernelFromSources = true;
                    }
                    else
                    {
                        // Entries are ordered by the KernelVersion text in descending order, not
                        // by the KernelVersion key, so the comparison is character by character.
                        ExistingKernels = map.Values.OrderByDescending(k => k.KernelVersion).ToArray();
                        // A null status clears the loading message once the list is shown.
                        UpdateStatus = null;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in either phase is shown as the status. The list is not assigned
                    // in that case.
                    UpdateStatus = new BasicStatusMessage(ex);
                }
            }

            public Result Result => _Result;

            /// <summary>
            /// One row of the kernel list. It comes either from an installed release, in which case
            /// Package is null, or from a catalog package, in which case ExistingRelease is null.
            /// </summary>
            public class ExistingKernelWrapper
            {
                public readonly DownloadablePackageCatalog.EmbeddedKernelSummary Package;
                public readonly KernelRelease ExistingRelease;
                public string KernelVersion { get; }
                public string DownloadSize { get; }
                public string InstalledSize { get; }
                public string DistroVersion { get; }

                public string SDCardImageName => PathHelper.GetFileName(SDCardImageURL);
                public string SDCardImageURL { get; }


                /// <summary>
                /// SDCardImageURL stays null for installed releases, so the download-image handler
                /// returns without doing anything for them.
                /// </summary>
                public ExistingKernelWrapper(KernelRelease release)
                {
                    ExistingRelease = release;
                    KernelVersion = release.Version.Release;
                    DownloadSize = "already downloaded";
                    try
                    {
                        // The installed size is the length of the release's kpack file. Any
                        // failure reading it shows "unknown" instead of failing the row.
                        InstalledSize = SizeFormatter.FormatByteCount(FileHelper.GetFileLength(Path.Combine(release.Directory, "KernelRelease.kpack")));
                    }
                    catch
                    {
                        InstalledSize = "unknown";
                    }
                    DistroVersion = release.Distribution.ToString();
                }

                public ExistingKernelWrapper(DownloadablePackageCatalog.EmbeddedKernelSummary pkg)
                {
                    Package = pkg;
                    KernelVersion = pkg.KernelRelease;
                    DownloadSize = SizeFormatter.FormatByteCount(pkg.PackageSize);
                    InstalledSize = SizeFormatter.FormatByteCount(pkg.UnpackedSize);
                    DistroVersion = pkg.DistroName + " " + pkg.DistroVersion;
                    SDCardImageURL = pkg.SDCardImage;
                }

                /// <summary>
                /// Both paths end in InstallBuildDependencies. The two skipped steps match the
                /// first two step names passed by Complete, so the remaining progress steps stay
                /// aligned with the work that is actually done.
                /// </summary>
                internal Result Install(IBuildTask reporter, string localReleaseDirBase, ZalmeZa.Commands.RemoteHostSettings target, KernelBuilder builder)
                {
                    var release = ExistingRelease;
                    if (release != null)
                    {
                        reporter.SkipCurrentTask(); //Download
                        reporter.SkipCurrentTask(); //Install
                    }
                    else
                    {
                        using (var repo = new KernelReleaseStore(TargetController.Create()))
                        {
                            var version = KernelVersionMapper.ExtractKernelVersion(Package);
                            // The download goes into a subfolder of localReleaseDirBase named by
                            // the store's unique name for that version.
                            var localDir = Path.Combine(localReleaseDirBase, KernelReleaseStore.GetKernelRegisteredReleaseUniqueName(version));
                            PackageInstaller2.DownloadPackageAndInstallIt(reporter, (Package ?? throw new Exception("Missing package")), localDir);
                            // The store is reloaded so that OpenInstalledRelease can find the
                            // release that was just unpacked.
                            repo.ReloadReleaseImages();

                            release = repo.OpenInstalledRelease(version, false) ?? throw new Exception("Could not find installed package");
                        }
                    }

                    return new Result { InstalledHeaderLocation = builder.InstallBuildDependencies(reporter, release, target) };
                }
            }

            Result _Result;

            /// <summary>
            /// Called from the OK handler. Any exception thrown here is reported and keeps the
            /// dialog open. For the build-from-sources path, only BuildMachine is needed.
            /// </summary>
            public void Complete()
            {
                if (BuildKernelFromSources)
                {
                    _Result = new Result() { SelectedBuildHost = BuildMachine ?? throw new Exception("Please select the build machine") };
                    return;
                }

                // The cache directory and the selected package are both checked before the long
                // installation starts.
                var releaseDir = KernelSymbolLocationWindow.ProvideKernelCacheDirectory(_Parameters.Target) ?? throw new Exception("Please select a directory to store kernel releases");
                var kobj = SelectedKernel ?? throw new Exception("Please select a kernel package");

                // The step names are the progress stages reported through r, which Install
                // advances or skips.
                _Result = HostHelpers.AppServices.Execute<Result>(r => kobj.Install(r, releaseDir, _Parameters.Target, _Parameters.Builder), "Installing kernel package", MessageDialogs.ReportAndFlag, "Downloading kernel package", "Unpacking kernel package", "Installing build environment", "Installing kernel modules", "Installing kernel image", "Restarting target");
            }
        }

        /// <summary>
        /// Builder supplies the distro ID used for filtering and installs the build dependencies.
        /// Target is the machine the kernel is installed for.
        /// </summary>
        public struct Parameters
        {
            internal KernelBuilder Builder;
            public KernelVersion KernelVersion;
            public ZalmeZa.Commands.RemoteHostSettings Target;
            public LinuxDistributionInfo Distro;
        }

        /// <summary>
        /// Complete fills only one field: SelectedBuildHost for building from sources, or
        /// InstalledHeaderLocation after installing a package.
        /// </summary>
        public struct Result
        {
            public string InstalledHeaderLocation;
            public ZalmeZa.Commands.RemoteHostSettings SelectedBuildHost;
        }

        /// <summary>
        /// Setting e.Cancel after a failure keeps the window open so the user can correct the
        /// selection.
        /// </summary>
        private void OKCancelBar_OKClicked(object sender, VisualGDB.Common_GUI.WPF.OKCancelBar.CancellableEventArgs e)
        {
            try
            {
                Controller.Complete();
            }
            catch (Exception ex)
            {
                MessageDialogs.ReportUnhandled(ex, true);
                e.Cancel = true;
            }
        }

        private void DownloadKernelRelease_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each row's button has the row wrapper as its DataContext. Any other DataContext
                // throws, and the catch below reports it.
                var link = ((sender as FrameworkElement)?.DataContext as ControllerImpl.ExistingKernelWrapper).SDCardImageURL;
                if (link == null)
                    return;

                // Only http and https links are passed to the shell to open.
                if (link.StartsWith("http://") || link.StartsWith("https://"))
                    System.Diagnostics.Process.Start(link);
            }
            catch(Exception ex)
            {
                MessageDialogs.ReportUnhandled(ex, true);
            }
        }
    }

}
