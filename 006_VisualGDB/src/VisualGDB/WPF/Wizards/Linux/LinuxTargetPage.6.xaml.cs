using System;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Linux;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux
{
	internal partial class LinuxTargetPage : UserControl
	{
		public partial class ControllerImpl : WPFWizardPageController
		{
			/// <summary>
			/// The project is built on Windows with a cross-compiler.
			/// </summary>
			public bool UseCrossCompiler => BuildOnWindows;

			/// <summary>
			/// The project is built in a distribution of the Windows Linux subsystem.
			/// </summary>
			public bool UseLinuxSubsystem => UseLXSS;

			/// <summary>
			/// The toolchain of the chosen build mode: the cross-compiler, the subsystem's toolchain
			/// or the build computer's.
			/// </summary>
			public ManagedToolchain SelectedToolchain => BuildOnWindows ? CrossToolchain : UseLXSS ? LXSSToolchain : RemoteToolchain;

			/// <summary>
			/// The machine the project is built on; null when it is built on Windows.
			/// </summary>
			RemoteHostSettings EffectiveBuildHost => BuildOnWindows ? null : UseLXSS ? SelectedWSLDistro?.ToHostSettings() : BuildComputer;

			/// <summary>
			/// The machine the program runs on: the cross deployment computer, the gdbserver
			/// machine, or else the machine it is built on.
			/// </summary>
			RemoteHostSettings EffectiveDeploymentHost => BuildOnWindows ? CrossDeploymentComputer : UseGdbserver ? DeploymentComputer : EffectiveBuildHost;

			/// <summary>
			/// Ninja was chosen on the project type page but the cross-compiler brings none, so the
			/// project is made without it.
			/// </summary>
			public bool CancelNinja => _UseNinja && BuildOnWindows && SelectedToolchain?.ComputedToolchain != null && string.IsNullOrEmpty(SelectedToolchain.ComputedToolchain.Ninja);

			/// <summary>
			/// The choices of the page as the wizard keeps them: where the project is built and
			/// deployed, with what toolchain and flags, and the result of the toolchain test.
			/// </summary>
			public LinuxTargetSettings TargetSettings => new LinuxTargetSettings
			{
				BuildOnWindows = BuildOnWindows,
				ToolchainTestResult = _ToolchainTestResult as CompilerProbe.ToolchainTestResult,
				BuildHost = EffectiveBuildHost,
				DeployHost = EffectiveDeploymentHost,
				DeploymentDirectory = BuildOnWindows ? CrossDeploymentTarget : UseGdbserver ? RemoteDeploymentPath : null,
				ManagedToolchain = SelectedToolchain,
				ToolFlags = _ToolFlags,
				SkipDeploymentTests = BuildOnWindows && !AutoTestSettings,
				ExternalBuildSettings = _ProjectHelper?.Create(),
			};

			/// <summary>
			/// A connection to the machine the project is built on (this computer when it is built
			/// on Windows).
			/// </summary>
			TargetController MakeBuildTarget()
			{
				var host = EffectiveBuildHost;
				if (!RemoteHostSettings.IsValid(host))
					return TargetController.Create();
				return HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null);
			}

			/// <summary>
			/// A connection to the machine the program is deployed to when it is another one than
			/// the build machine; otherwise a second connection to the build machine when
			/// fallBackToBuildMachine is set, else null. Building on Windows without testing the
			/// deployment computer connects to none.
			/// </summary>
			TargetController MakeDeployTarget(bool fallBackToBuildMachine)
			{
				if (BuildOnWindows)
				{
					if (!AutoTestSettings || !RemoteHostSettings.IsValid(CrossDeploymentComputer))
						return fallBackToBuildMachine ? MakeBuildTarget() : null;
					return HostHelpers.AppServices.HostConnectionFactory.OpenTarget(CrossDeploymentComputer, AccessFlags8.None, null);
				}
				if (UseGdbserver && RemoteHostSettings.IsValid(DeploymentComputer))
					return HostHelpers.AppServices.HostConnectionFactory.OpenTarget(DeploymentComputer, AccessFlags8.None, null);
				return fallBackToBuildMachine ? MakeBuildTarget() : null;
			}

			/// <summary>
			/// Lists the cross-compilers for Linux targets on this computer the first time building
			/// on Windows is chosen.
			/// </summary>
			void FillWindowsToolchainListIfNeeded()
			{
				if (CrossToolchainController == null)
					CrossToolchainController = new VisualGDB.Common_GUI.WPF.AdvancedToolchainSelectionControl.Controller(new BuildTarget(BSPEngine.ToolchainType.Linux, (ZalmeZa.Commands.RemoteHostSettings)null), DefaultSettings.Instance, "LinuxCross");
			}

			/// <summary>
			/// Tests the selected toolchain on the chosen machines (compilers, gdb, make, the
			/// required packages, gdbserver, environment and clock) and keeps the result, so that
			/// the settings are tested once until they change.
			/// </summary>
			void TestCurrentSettings()
			{
				var toolchain = SelectedToolchain ?? throw new Exception("Please select a valid toolchain");
				using (var buildTarget = MakeBuildTarget())
				using (var deployTarget = MakeDeployTarget(false))
				{
					var context = new ToolchainContext(buildTarget, deployTarget, new BuildVariableResolver(), toolchain, _ToolFlags, null, _ProjectDir, _RequiredPackages, _ProjectHelper, false);
					_ToolchainTestResult = LinuxProjectSubsystem.ValidateCompilerFlags(context);
				}
			}
		}
	}
}
