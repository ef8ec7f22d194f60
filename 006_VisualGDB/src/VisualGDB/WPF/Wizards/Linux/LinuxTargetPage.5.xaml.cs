/*
 * Holds the Linux target wizard page's settings as properties that raise change notifications, so
 * the page's bindings follow each edit. Three toolchain selection controllers (remote, cross and
 * LXSS) each feed a read-only toolchain property. Turning on UseLXSS loads the WSL distribution
 * list the first time. EditSettings and SyncSysroot act on the current selections and show any
 * error in a dialog instead of passing it on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using ZalmeZa.Commands;
using System.IO.Ports;
using ZalmeZa;
using VisualGDB.Backend;
using Microsoft.Win32;

namespace VisualGDB.WPF.Wizards.Linux
{
    internal partial class LinuxTargetPage : UserControl, System.Windows.Markup.IComponentConnector
    {
        public partial class ControllerImpl : WPFWizardPageController
        {
            /// <summary>
            /// Whenever the assigned controller raises any property change, a RemoteToolchain
            /// notification is raised too, so bindings to the derived toolchain refresh when the
            /// selection changes. A notification is also raised right away, because the new
            /// controller may already hold a different selection.
            /// </summary>
            public AdvancedToolchainSelectionControl.Controller RemoteToolchainController { get => _RemoteToolchainController; set { _RemoteToolchainController = value; OnPropertyChanged("RemoteToolchainController"); if (value != null) value.PropertyChanged += (s, e) => OnPropertyChanged("RemoteToolchain"); OnPropertyChanged("RemoteToolchain"); } }
            /// <summary>
            /// Null when no controller is set or when the selected toolchain is not a
            /// ManagedToolchain; CrossToolchain and LXSSToolchain follow the same rule.
            /// </summary>
            public ManagedToolchain RemoteToolchain => _RemoteToolchainController?.SelectedToolchain as ManagedToolchain;
            public AdvancedToolchainSelectionControl.Controller CrossToolchainController { get => _CrossToolchainController; set { _CrossToolchainController = value; OnPropertyChanged("CrossToolchainController");if (value != null) value.PropertyChanged += (s, e) => OnPropertyChanged("CrossToolchain"); OnPropertyChanged("CrossToolchain"); } }
            public ManagedToolchain CrossToolchain => _CrossToolchainController?.SelectedToolchain as ManagedToolchain;
            public AdvancedToolchainSelectionControl.Controller LXSSToolchainController { get => _LXSSToolchainController; set { _LXSSToolchainController = value; OnPropertyChanged("LXSSToolchainController"); if (value != null) value.PropertyChanged += (s, e) => OnPropertyChanged("LXSSToolchain"); OnPropertyChanged("LXSSToolchain"); } }
            public ManagedToolchain LXSSToolchain => _LXSSToolchainController?.SelectedToolchain as ManagedToolchain;
            public RemoteHostSettings BuildComputer { get => _BuildComputer; set { _BuildComputer = value; OnPropertyChanged("BuildComputer"); } }
            public bool BuildOnLinux { get => _BuildOnLinux; set { _BuildOnLinux = value; OnPropertyChanged("BuildOnLinux"); } }
            public bool UseLXSSVisible { get => _UseLXSSVisible; set { _UseLXSSVisible = value; OnPropertyChanged("UseLXSSVisible"); } }
            /// <summary>
            /// The distribution list is loaded only when the option is turned on and no list is
            /// held yet. A thrown exception or an empty array both leave WSLDistros null. Turning
            /// the option on again then retries the load. The first distribution is selected, or
            /// null if none. The new value is stored before loading, and the UseLXSS notification
            /// is raised after it.
            /// </summary>
            public bool UseLXSS { get => _UseLXSS; set { _UseLXSS = value; if (value && WSLDistros == null) { var lib = HostHelpers.GlobalServices; try { WSLDistros = lib.i(true); } catch { WSLDistros = null; } if (WSLDistros?.Length == 0) WSLDistros = null; SelectedWSLDistro = WSLDistros?.FirstOrDefault(); } OnPropertyChanged("UseLXSS"); } }
            /// <summary>
            /// The private setter means only the UseLXSS setter fills this list.
            /// </summary>
            public ISourceMapper[] WSLDistros { get => _WSLDistros; private set { _WSLDistros = value; OnPropertyChanged("WSLDistros"); } }
            public ISourceMapper SelectedWSLDistro { get => _SelectedWSLDistro; set { _SelectedWSLDistro = value; OnPropertyChanged("SelectedWSLDistro"); } }
            public bool ShowBuildSettingsLink { get => _ShowBuildSettingsLink; set { _ShowBuildSettingsLink = value; OnPropertyChanged("ShowBuildSettingsLink"); } }
            public DebugLayout DebugLayout { get => _DebugLayout; set { _DebugLayout = value; OnPropertyChanged("DebugLayout"); } }
            public bool RemoteDeploymentPathEnabled { get => _RemoteDeploymentPathEnabled; set { _RemoteDeploymentPathEnabled = value; OnPropertyChanged("RemoteDeploymentPathEnabled"); } }
            public string BuildSettingsConfigText { get => _BuildSettingsConfigText; set { _BuildSettingsConfigText = value; OnPropertyChanged("BuildSettingsConfigText"); } }

            public bool AutoTestSettings { get => _AutoTestSettings; set { _AutoTestSettings = value; OnPropertyChanged("AutoTestSettings"); } }
            public string CrossDeploymentTarget { get => _CrossDeploymentTarget; set { _CrossDeploymentTarget = value; OnPropertyChanged("CrossDeploymentTarget"); } }
            public RemoteHostSettings CrossDeploymentComputer { get => _CrossDeploymentComputer; set { _CrossDeploymentComputer = value; OnPropertyChanged("CrossDeploymentComputer"); } }
            public bool BuildOnWindowsEnabled { get => _BuildOnWindowsEnabled; set { _BuildOnWindowsEnabled = value; OnPropertyChanged("BuildOnWindowsEnabled"); } }
            public bool BuildOnWindows { get => _BuildOnWindows; set { _BuildOnWindows = value; OnPropertyChanged("BuildOnWindows"); } }
            public string RemoteDeploymentPath { get => _RemoteDeploymentPath; set { _RemoteDeploymentPath = value; OnPropertyChanged("RemoteDeploymentPath"); } }
            public RemoteHostSettings DeploymentComputer { get => _DeploymentComputer; set { _DeploymentComputer = value; OnPropertyChanged("DeploymentComputer"); } }
            public bool UseGdbserver { get => _UseGdbserver; set { _UseGdbserver = value; OnPropertyChanged("UseGdbserver"); } }
            public bool RemoteToolchainEnabled { get => _RemoteToolchainEnabled; set { _RemoteToolchainEnabled = value; OnPropertyChanged("RemoteToolchainEnabled"); } }

            /// <summary>
            /// Does nothing when no project helper is set. Otherwise it asks the helper whether the
            /// build target, deploy target and selected toolchain fit together.
            /// </summary>
            public void EditSettings()
            {
                if (_ProjectHelper == null)
                    return;

                try
                {
                    // A missing toolchain becomes an exception, so it is shown through the same
                    // error dialog as any other failure.
                    var crossToolchain = SelectedToolchain;
                    if (crossToolchain == null)
                        throw new Exception("Please select a valid toolchain");

                    // Both targets are disposed when the check ends, even if it throws, before the
                    // error is reported.
                    using (var buildTarget = MakeBuildTarget())
                    using (var deployTarget = MakeDeployTarget(true))
                    {
                        // Clears the stored toolchain test result only when the helper reports the
                        // targets as compatible; otherwise the stored result is kept.
                        if (_ProjectHelper.IsCompatible(buildTarget, deployTarget, crossToolchain.ComputedToolchain))
                            _ToolchainTestResult = null;
                    }
                } catch (Exception ex) { MessageDialogs.ReportUnhandled(ex, true); }
            }

            /// <summary>
            /// Copies the cross toolchain's sysroot to the cross deployment computer, and only when
            /// building on Windows.
            /// </summary>
            public void SyncSysroot()
            {
                try
                {
                    // Returns quietly, with no message, when the project does not build on
                    // Windows.
                    if (!BuildOnWindows)
                        return;

                    var crossToolchain = CrossToolchain;
                    if (crossToolchain == null)
                        throw new Exception("Please select a valid toolchain");
                    var target = CrossDeploymentComputer;
                    // The deployment computer must pass RemoteHostSettings.IsValid before any sync
                    // starts.
                    if (!RemoteHostSettings.IsValid(target))
                        throw new Exception("Please select a deployment computer");

                    // The path is derived from the computed toolchain, not from the
                    // ManagedToolchain wrapper.
                    string src = SysrootSynchronizationWindow.ComputeSysrootPath(crossToolchain.ComputedToolchain, false, true);
                    // "/" is passed as the remote root for the synchronization.
                    SysrootSynchronizationWindow.Run(src, target, "/", false);
                } catch (Exception ex) { MessageDialogs.HandleException(ex); }
            }
        }
    }

}
