/*
 * Converts the older single-object project settings into the newer settings object, which is split
 * into Project, Build and Debug subsystems. The BuildType picks which concrete subsystem classes
 * are created, and projectSettings.Settings is cast to the settings class for that build type, so
 * the two must agree. Fields common to every type, such as custom source directories and default
 * GDB settings, are copied in each branch. For a build type with no case, only the configuration
 * name and user variables are set on the result.
 */
using ZalmeZa.Commands;
using BSPEngine;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using VisualGDBProjectHelpers;

#region V4 - Visual Kernel
class ProjectSettingsConverter
{
	public static VisualGDB.VisualGDBProjectSettings2 ConvertProjectSettings(VisualGDBProjectSettings projectSettings)
	{
		var vgdb = new VisualGDB.VisualGDBProjectSettings2()
		{
			ConfigurationName = projectSettings.ConfigurationName
		};

		// When Settings is null the user variables keep whatever default the new object has.
		if (projectSettings.Settings != null)
			vgdb.UserDefinedVariables = projectSettings.Settings.AdditionalBuildVariables;
		switch (projectSettings.BuildType)
		{
			case BuildType.LocalWin32:
				var basic = (BasicBuildSettings)projectSettings.Settings;
				// A profile file is what marks a Windows-hosted project as embedded; without one
				// the project becomes a plain Windows project debugged locally.
				if (projectSettings.EmbeddedProfileFile == null)
				{
					vgdb.Project = new VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings()
					{
						CustomSourceDirectories = projectSettings.CustomSourceDirectories
					};
					// The target path is made relative to the build directory with a backslash, so
					// "bin\app.exe" gives "$(BuildDir)\bin\app.exe"; a null or empty path gives
					// "".
					vgdb.Build = new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings()
					{
						BuildCommand = basic.BuildCommand,
						CleanCommand = basic.CleanCommand,
						MainBuildDirectory = projectSettings.MainBuildDirectory,
						AbsoluteTargetPath = string.IsNullOrEmpty(projectSettings.PathOfMainBinary) ? "" : "$(BuildDir)\\" + projectSettings.PathOfMainBinary
					};
					vgdb.Debug = new VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings()
					{
						AdditionalStartupCommands = projectSettings.AdditionalStartupCommands,
						AdditionalGDBSettings = projectSettings.DefaultGDBSettings,
						LaunchGDBSettings = basic.LaunchGDBSettings,
						GenerateCtrlBreakInsteadOfCtrlC = basic.GenerateCtrlBreakInsteadOfCtrlC
					};
				}
				else
				{
					// The embedded branch carries the profile file into the Project subsystem and
					// uses an embedded debug subsystem instead of the local one.
					vgdb.Project = new VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings()
					{
						CustomSourceDirectories = projectSettings.CustomSourceDirectories,
						EmbeddedProfileFile = projectSettings.EmbeddedProfileFile
					};
					vgdb.Build = new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings()
					{
						BuildCommand = basic.BuildCommand,
						CleanCommand = basic.CleanCommand,
						MainBuildDirectory = projectSettings.MainBuildDirectory,
						AbsoluteTargetPath = string.IsNullOrEmpty(projectSettings.PathOfMainBinary) ? "" : "$(BuildDir)\\" + projectSettings.PathOfMainBinary
					};
					vgdb.Debug = new VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemSettings()
					{
						AdditionalGDBSettings = projectSettings.DefaultGDBSettings
					};
					// A debug method is set only when a debug extension exists; its properties are
					// serialized into an XML node named "Configuration" and kept next to the
					// method ID.
					if (basic.DebugExtension != null)
						(vgdb.Debug as VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemSettings).DebugMethod = new BSPEngine.DebugMethodReference()
						{
							ID = basic.DebugExtension.DebugMethodID,
							Configuration = XmlTools.SaveObjectToNode(basic.DebugExtension.DebuggerProperties, "Configuration")
						};
				}
				break;
			case BuildType.RemoteUnix:
				var remote = (RemoteBuildSettings)projectSettings.Settings;
				// Remote projects keep build host, deployment host, source transfer command and
				// mount information in the Project subsystem.
				vgdb.Project = new VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings()
				{
					CustomSourceDirectories = projectSettings.CustomSourceDirectories,
					BuildHost = remote.RemoteHost,
					DeploymentHost = remote.DeploymentHost,
					MainSourceTransferCommand = remote.MainSourceTransferCommand,
					MountInfo = remote.MountInfo
				};
				// The build directory is not taken from MainBuildDirectory here: a valid build
				// host with a transfer command uses the transfer command's remote directory, and
				// otherwise "$(SourceDir)" is used.
				vgdb.Build = new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings()
				{
					BuildCommand = remote.BuildCommand,
					CleanCommand = remote.CleanCommand,
					MainBuildDirectory = RemoteHostSettings.IsValid(remote.RemoteHost) && remote.MainSourceTransferCommand != null ? remote.MainSourceTransferCommand.RemoteDirectory : "$(SourceDir)",
					AbsoluteTargetPath = string.IsNullOrEmpty(projectSettings.PathOfMainBinary) ? "" : "$(BuildDir)//" + projectSettings.PathOfMainBinary
				};
				vgdb.Debug = new VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings()
				{
					AdditionalStartupCommands = projectSettings.AdditionalStartupCommands,
					AdditionalGDBSettings = projectSettings.DefaultGDBSettings,
					LaunchGDBSettings = remote.LaunchGDBSettings,
					CustomTerminalProgram = remote.CustomTerminalProgram,
					DeploymentTargetPath = remote.DeploymentTargetPath,
					X11WindowMode = remote.X11WindowMode,
					KeepConsoleAfterExit = projectSettings.KeepConsoleAfterExit
				};
				break;
			case BuildType.Android:
				var android = (AndroidBuildSettings)projectSettings.Settings;
				// Android settings are split by role: the project path goes to Project, packaging
				// and clean options to Build, and device, ports and gdbserver timing to Debug.
				vgdb.Project = new VisualGDB.Backend.Subsystems.Project.AndroidProjectSubsystemSettings()
				{
					CustomSourceDirectories = projectSettings.CustomSourceDirectories,
					AndroidProjectPath = android.AndroidProjectPath,
				};
				vgdb.Build = new VisualGDB.Backend.Subsystems.Build.AndroidBuildSubsystemSettings()
				{
					AndroidPlatform = android.AndroidPlatform,
					IsDebugConfiguration = android.IsDebugConfiguration,
					AdditionalBuildArguments = android.AdditionalBuildArguments,
					JNIOnlyBuild = android.JNIOnlyBuild,
					AdditionalDirectoriesToDeleteOnClean = android.AdditionalDirectoriesToDeleteOnClean,
					DeleteANTFilesOnClean = android.DeleteANTFilesOnClean,
					CustomActions = android.CustomActions
				};
				vgdb.Debug = new VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings()
				{
					AdditionalGDBServerStartupDelay = android.AdditionalGDBServerStartupDelay,
					AdditionalGDBSettings = projectSettings.DefaultGDBSettings,
					CustomDebugPreset = android.CustomDebugPreset,
					DoubleSlashWorkaround = android.DoubleSlashWorkaround,
					AlreadyRunningDecision = android.AlreadyRunningDecision,
					EnableThreadNameWatcher = android.EnableThreadNameWatcher,
					GDBServerStartupTimeout = android.GDBServerStartupTimeout,
					LocalPort = android.LocalPort,
					RemotePort = android.RemotePort,
					PreferredDevice = android.PreferredDevice,
					ShowLogCat = android.ShowLogCat,
					ToolchainWithGDB = android.ToolchainWithGDB,
					UseDefaultInstallDir = android.UseDefaultInstallDir,
					LaunchGDBSettings = android.LaunchGDBSettings
				};
				break;
			// A fully custom project is treated as a Linux project whose main commands may run on
			// a changed host.
			case BuildType.FullCustom:
				var custom = (CustomBuildSettings)projectSettings.Settings;
				var sub = new VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings()
				{
					CustomSourceDirectories = projectSettings.CustomSourceDirectories,
					AllowChangingHostForMainCommands = true
				};
				// Only the first mounted directory is kept; a null or empty list leaves MountInfo
				// unset.
				if (custom.MountedDirectories != null && custom.MountedDirectories.Count > 0)
					sub.MountInfo = custom.MountedDirectories[0];
				vgdb.Project = sub;
				// No build or clean command is set; for this type the work is done by the custom
				// actions copied below.
				vgdb.Build = new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings()
				{
					AbsoluteTargetPath = string.IsNullOrEmpty(projectSettings.PathOfMainBinary) ? "" : "$(BuildDir)//" + projectSettings.PathOfMainBinary
				};
				vgdb.Debug = new VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings()
				{
					AdditionalStartupCommands = projectSettings.AdditionalStartupCommands,
					AdditionalGDBSettings = projectSettings.DefaultGDBSettings,
					LaunchGDBSettings = custom.LaunchGDBSettings,
					KeepConsoleAfterExit = projectSettings.KeepConsoleAfterExit,
					GenerateCtrlBreakInsteadOfCtrlC = custom.GenerateCtrlBreakInsteadOfCtrlC
				};
				// Custom build and clean steps become pre-build and pre-clean actions, and the
				// debug actions, console command and break settings move into the CustomDebug
				// section.
				vgdb.CustomBuild.PreBuildActions = custom.BuildActions;
				vgdb.CustomBuild.PreCleanActions = custom.CleanActions;
				vgdb.CustomDebug.PreDebugActions = custom.PreDebugActions;
				vgdb.CustomDebug.PostDebugActions = custom.PostDebugActions;
				vgdb.CustomDebug.RemoteConsoleCommand = custom.RemoteConsoleCommand;
				vgdb.CustomDebug.CustomBreakCommand = custom.CustomBreakCommand;
				vgdb.CustomDebug.BreakMode = custom.BreakMode;
				break;
		}
		return vgdb;
	}
}
#endregion
