/*
 * Validates the Linux target page's inputs for the chosen build mode and builds a text key that
 * pairs a toolchain ID with a host.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;
using VisualGDB.Backend;

namespace VisualGDB.WPF.Wizards.Linux
{
	internal partial class LinuxTargetPage : UserControl
	{
		public partial class ControllerImpl : WPFWizardPageController
		{
			/// <summary>
			/// Checks the selected build mode's fields first, then the gdbserver fields, and
			/// returns the first error message found, or null when every check passes.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (BuildOnWindows)
				{
					if (CrossToolchain == null)
						return "Please select a cross-compiler toolchain";

					// The deployment computer and directory are required only when
					// AutoTestSettings is on.
					if (AutoTestSettings)
					{
						if (!RemoteHostSettings.IsValid(CrossDeploymentComputer))
							return "Please select a deployment computer";
						if (string.IsNullOrEmpty(CrossDeploymentTarget))
							return "Please specify a deployment directory";
					}
				}
				else if (BuildOnLinux)
				{
					if (!RemoteHostSettings.IsValid(BuildComputer))
						return "Please select a build computer";
					if (RemoteToolchain == null)
						return "Please select a remote toolchain";
				}
				else if (UseLXSS)
				{
					if (LXSSToolchain == null)
						return "Please select a remote toolchain";
				}
				else
					return "Please select how to bulid your project";

				// The gdbserver checks do not apply when building on Windows.
				if (!BuildOnWindows && UseGdbserver && !RemoteHostSettings.IsValid(DeploymentComputer))
					return "Please select a deployment computer";

				if (!BuildOnWindows && UseGdbserver && string.IsNullOrEmpty(RemoteDeploymentPath))
					return "Please specify a deployment directory";

				return null;
			}

			/// <summary>
			/// Returns null when toolchainID is null. Otherwise it returns "toolchainID@host", for
			/// example "tc1@&lt;lxss&gt;" for a Linux-subsystem host.
			/// </summary>
			private string KeyFromHostAndToolchain(RemoteHostSettings remoteHost, string toolchainID)
			{
				if (toolchainID == null)
					return null;
				string hostname = remoteHost == null ? null : remoteHost.Transport == TransportType.LinuxSubsystem ? "<lxss>" : remoteHost.HostName;
				// A null host or an empty host name falls back to "localhost", giving
				// "tc1@localhost".
				if (string.IsNullOrEmpty(hostname))
					hostname = "localhost";

				return toolchainID + "@" + hostname;
			}
		}
	}
}
