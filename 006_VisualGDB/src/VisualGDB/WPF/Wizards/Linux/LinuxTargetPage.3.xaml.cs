/*
 * Resolves a host's deployment directory and rebuilds the debug layout from the current build and
 * deployment choices.
 */
using System.Windows;
using System.Windows.Controls;
using System.ServiceProcess;

using ZalmeZa.Commands;

using Microsoft.Win32;
using VisualGDB.Utils;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxTargetPage.xaml
	/// </summary>
	internal partial class LinuxTargetPage : UserControl
	{
		public partial class ControllerImpl : WPFWizardPageController
		{
			private string GetDeploymentDirIfEnabled(RemoteHostSettings settings, string defaultText)
			{
				if (RemoteHostSettings.IsValid(settings))
				{
					// A directory saved under the host name in the registry key wins, but only
					// when the stored value is a string.
					if ((_DirRegKey.GetValue(settings.HostName) as string) is string sInfo)
						return sInfo;
				}

				// Otherwise uses defaultText, or the host's temporary directory when defaultText
				// is null or empty.
				return string.IsNullOrEmpty(defaultText) ? HostHelpers.AppServices.HostConnectionFactory.HostDirectoryResolver.GetSettings(settings?.HostName).TemporaryDirectory : defaultText;
			}

			private void UpdateDebuggingScheme()
			{
				_ToolchainTestResult = null;

				if (BuildOnWindows)
				{
					DebugLayout = new DebugLayout(null, CrossDeploymentComputer, false);
				}
				else if (UseLXSS)
					DebugLayout = new DebugLayout(true); 
				else
				{
					// The deployment computer joins the layout only when gdbserver is used.
					DebugLayout = new DebugLayout(BuildComputer, UseGdbserver ? DeploymentComputer : null, false);
				}
				RaiseInputsValidChangedEvent();
			}
		}
	}
}
