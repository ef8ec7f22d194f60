/*
 * Reacts to each property change on the Linux target wizard page by dispatching on the property
 * name after the base handling runs. Most branches refresh the debugging scheme first. Host and
 * WSL distro changes rebuild the toolchain selection controllers. Deployment host changes refresh
 * target paths and file-system accessors. Toolchain changes clear the cached toolchain test and
 * restore a remembered deployment host from a value stored per host and toolchain.
 */
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Linux

{
	/// <summary>
	/// Interaction logic for LinuxTargetPage.xaml
	/// </summary>
	internal partial class LinuxTargetPage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		public partial class ControllerImpl : VisualGDB.WPF.Wizards.WPFWizardPageController
		{
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				switch (name)
				{
					case "BuildComputer":
						{
							UpdateDebuggingScheme();
							// An invalid build host disables the remote toolchain area but leaves
							// the previous controller in place rather than building one for an
							// unusable host.
							bool buildComputerValid = ZalmeZa.Commands.RemoteHostSettings.IsValid(BuildComputer);
							RemoteToolchainEnabled = buildComputerValid;
							if (buildComputerValid)
								RemoteToolchainController = new VisualGDB.Common_GUI.WPF.AdvancedToolchainSelectionControl.Controller(new BuildTarget(BSPEngine.ToolchainType.Linux, BuildComputer), DefaultSettings.Instance, null);
							break;
						}
					case "BuildOnWindows":
						UpdateDebuggingScheme();
						if (BuildOnWindows)
							FillWindowsToolchainListIfNeeded();
						RaiseUpdatePageVisibilityEvent();
						break;
					case "BuildOnLinux":
						UpdateDebuggingScheme();
						break;
					case "UseLXSS":
					case "SelectedWSLDistro":
						UpdateDebuggingScheme();
						// Both the WSL switch and the distro selection land here, so the
						// controller is rebuilt only once WSL is on and a distro has been picked.
						if (UseLXSS && SelectedWSLDistro != null)
							LXSSToolchainController = new VisualGDB.Common_GUI.WPF.AdvancedToolchainSelectionControl.Controller(new BuildTarget(BSPEngine.ToolchainType.Linux, SelectedWSLDistro.ToHostSettings()), DefaultSettings.Instance, null);
						RaiseUpdatePageVisibilityEvent();
						RaiseInputsValidChangedEvent();
						break;
					case "DeploymentComputer":
						UpdateDebuggingScheme();
						RemoteDeploymentPath = GetDeploymentDirIfEnabled(DeploymentComputer, RemoteDeploymentPath);
						RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, DeploymentComputer, "RemoteDeploymentHost");
						break;
					case "CrossDeploymentComputer":
						{
							UpdateDebuggingScheme();
							ZalmeZa.Commands.RemoteHostSettings crossHost = CrossDeploymentComputer;
							CrossDeploymentTarget = GetDeploymentDirIfEnabled(crossHost, CrossDeploymentTarget);
							// Auto-testing defaults on: with no host name, or no stored value
							// (default 1), it is enabled; only a stored 0 for that host turns it
							// off.
							AutoTestSettings = crossHost?.HostName == null || _AutoTestKey.GetIntValue(crossHost.HostName, 1) != 0;
							RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, CrossDeploymentComputer, "CrossDeploymentHost");
							break;
						}
					case "UseGdbserver":
						UpdateDebuggingScheme();
						RaiseUpdatePageVisibilityEvent();
						break;
					case "RemoteToolchain":
						{
							// Any earlier toolchain test result no longer applies to the newly
							// chosen toolchain.
							_ToolchainTestResult = null;
							RaiseInputsValidChangedEvent();
							// A value stored for this host and toolchain implies gdbserver
							// debugging and names the deployment host to preselect; no stored
							// value switches gdbserver off.
							string key = _RegKey.GetValue(KeyFromHostAndToolchain(BuildComputer, RemoteToolchain?.Key.ID)) as string;
							if (key != null)
							{
								UseGdbserver = true;
								_Control.rheDeploymentComputer.TrySelectMatchingEntry(key);
							}
							else
								UseGdbserver = false;
							break;
						}
					case "CrossToolchain":
						{
							_ToolchainTestResult = null;
							// The cross toolchain lookup passes no host, so the stored value
							// depends only on the toolchain ID.
							string key2 = _RegKey.GetValue(KeyFromHostAndToolchain(null, CrossToolchain?.Key.ID)) as string;
							if (key2 != null)
							{
								_Control.rheCrossDeploymentComputer.TrySelectMatchingEntry(key2);
							}
							break;
						}
					case "AutoTestSettings":
						RaiseInputsValidChangedEvent();
						_ToolchainTestResult = null;
						break;
					case "RemoteDeploymentPath":
					case "CrossDeploymentTarget":
						RaiseInputsValidChangedEvent();
						break;
				}
			}
		}
	}
}
