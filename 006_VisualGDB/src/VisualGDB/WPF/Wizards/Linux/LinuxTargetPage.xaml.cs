/*
 * Saves the Linux target page when the wizard advances. It tests the toolchain if no result exists
 * yet, and it asks the user to confirm when the test result has ImpliesCMake set. It then writes
 * the build mode, the deployment computer, deployment paths and toolchain settings into registry
 * keys, and finally calls the base commit.
 */
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using VisualGDB.Utils;

namespace VisualGDB.WPF.Wizards.Linux
{
    partial class LinuxTargetPage : UserControl
	{
		public partial class ControllerImpl : WPFWizardPageController
		{
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				switch (commitMode)
				{
					case PageBase.CommitMode.Advance:
						Logger.Logger2.WriteLine("Committing LinuxTargetPage...");
						// A test runs only when no earlier result exists. Declining the warning
						// throws OperationCanceledException, so no registry values are written.
						if (_ToolchainTestResult == null)
						{
							TestCurrentSettings();
							var testResult = (ProbeBase.CompilerFlagsInfo)_ToolchainTestResult;
							if (testResult != null && testResult.ImpliesCMake)
							{
								if (!MessageDialogs.AskWarning("The selected toolchain does not support the " + _LanguageStd?.Name + " language standard. Do you want to create the project anyway?"))
									throw new OperationCanceledException();
							}
						}

						Logger.Logger2.WriteLine("Toolchain tested");

						// Stored as 0 for remote, 1 for build on Windows and 2 for LXSS. If both
						// flags are set, LXSS takes priority.
						int crossCompile = 0;
						if (UseLXSS)
							crossCompile = 2;
						else if (BuildOnWindows)
							crossCompile = 1;

						_GeneralRegKey.SetValue("CrossCompile", crossCompile);

						if (BuildOnWindows)
							_RegKey.SetValue(KeyFromHostAndToolchain(null, CrossToolchain.Key.ID), CrossDeploymentComputer?.ShortName);
						else if (UseLXSS)
							_RegKey.SetValue(KeyFromHostAndToolchain(BuildComputer, LXSSToolchain.Key.ID), UseGdbserver ? DeploymentComputer.ShortName : null);
						else
						{
							// The value name combines the host and the toolchain. It holds the
							// deployment computer only when gdbserver is used, otherwise null.
							_RegKey.SetValue(KeyFromHostAndToolchain(BuildComputer, RemoteToolchain.Key.ID), (UseGdbserver) ? DeploymentComputer.ShortName : null);
							_RegKey.SetDefaultValue(BuildComputer.ShortName);
						}

						if (BuildOnWindows)
						{
							CrossToolchainController?.SaveToRegistry();
							_DirRegKey.SetValue(CrossDeploymentComputer?.HostName, CrossDeploymentTarget);
							_AutoTestKey.SetValue(CrossDeploymentComputer?.HostName, AutoTestSettings ? 1 : 0);
						}
						else if (DeploymentComputer != null)
						{
							_DirRegKey.SetValue(DeploymentComputer.HostName, RemoteDeploymentPath);
						}

						if (UseLXSS)
						{
							Logger.Logger2.WriteLine("Saving preferences");
							LXSSToolchainController.SaveToRegistry();
						}

						RemoteToolchainController?.SaveToRegistry();

						if (HostHelpers.AppServices.ShowDiagnostics)
							MessageDialogs.ShowTestCompleted();

						Logger.Logger2.WriteLine("Page committed");
						break;
				}

				// Runs for every commit mode, including modes that skip the saving above.
				base.CommitPage(commitMode);
			}
		}
	}
}
