/*
 * Runs ndk-build for a project and keeps its manifest's debuggable flag in line with the
 * configuration, serving as a base for concrete runners. RunNdkBuild either calls ndk-build
 * directly or wraps it in Cygwin bash, and assembles the arguments from the settings. It also
 * warns about known NDK script and host problems, and skips the build for projects that have
 * CMakeLists.txt but no jni folder. UpdateDebuggableFlag edits the manifest given to the
 * constructor.
 */
using System;
using System.Linq;
using System.IO;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDBProjectHelpers;
using VisualGDBExtensibility;
using VisualGDB.Backend.Subsystems.Build;
using MeldeTia.Tools;

class NdkBuildRunner : BuildInstanceBase
{
	AndroidNDKSettingsBase m_Settings;
	protected readonly string manifestPath;

	public NdkBuildRunner(ProjectContext4 backend, AndroidNDKSettingsBase settings, string androidManifest) : base(backend)
	{
		this.m_Settings = settings;
		this.manifestPath = androidManifest;
	}

	private bool IsStandardNDKBroken(string chains)
	{
		// Reports true when any line of the script contains the "|| exit /b %ERRORLEVEL%" text. A
		// file that cannot be read counts as not affected.
		try
		{
			foreach(string line in File.ReadAllLines(chains))
			{
				if(line.Contains("|| exit /b %ERRORLEVEL%"))
					return true;
			}

			return false;
		}
		catch
		{
			return false;
		}
	}

	private string MakeCygwinPath(string path)
	{
		// Converts a Windows drive path; for example, "C:\ndk\r10" becomes "/cygdrive/c/ndk/r10".
		// The path must contain ':', otherwise Substring receives -1 and throws.
		int idx = path.IndexOf(':');
		string drive = path.Substring(0, idx);
		path = path.Substring(idx + 1);

		return string.Format("/cygdrive/{0}{1}", drive.ToLower(), path.Replace('\\', '/'));
	}

	protected bool RunNdkBuild(bool clean, bool noCleanOverride, string extraArguments)
	{
		// Cygwin is used only when a path is configured and the expanded directory exists and
		// contains bash.exe. Any failed check writes a warning and falls back to a direct build.
		string cygwinDir = null;
		if (!string.IsNullOrEmpty(m_Settings.CygwinPath))
		{
			cygwinDir = Services.CommandTransformer.ExpandVariables(m_Settings.CygwinPath);
			if (!Directory.Exists(cygwinDir))
			{
				Services.WriteLine(string.Format("Cygwin directory not found at {0}. Reverting to building directly.", m_Settings.CygwinPath), OutputLineType.Warning);
				cygwinDir = null;
			}
			else if(!File.Exists(Path.Combine(cygwinDir, "bash.exe")))
			{
				Services.WriteLine(string.Format("bash.exe not found at {0}. Reverting to building directly.", m_Settings.CygwinPath), OutputLineType.Warning);
				cygwinDir = null;
			}
		}
		CommandLineAction cmd = new CommandLineAction();

		if (cygwinDir == null)
			cmd.Command = NdkTools.NdkBuildPath;
		else
			cmd.Command = MakeCygwinPath(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath) + "/ndk-build";

		if (IsStandardNDKBroken(cmd.Command))
		{
			Services.WriteLine("Your ndk-build script contains a bug that prevents stopping build on errors.", OutputLineType.Warning);
			Services.WriteLine("See this page for instructions how to fix: http://support.example/KB/?ProblemID=ndkbuild", OutputLineType.Warning);
			Services.WriteLine("Ctrl+click on the link above in Visual Studio output window to open it.", OutputLineType.Info);
		}
		
		string platformName = Services.CommandTransformer.ExpandVariables(m_Settings.AndroidPlatform);
		// "android-3" is the default when the platform setting expands to nothing.
		if(string.IsNullOrEmpty(platformName))
			platformName = "android-3";

		// For a configuration named "Debug" on android-9, the arguments begin "NDK_DEBUG=1
		// APP_PLATFORM=android-9 VGDB_VSCONFIG=Debug". They are followed by the additional
		// arguments, the extra arguments and finally "clean" when cleaning.
		cmd.Arguments = string.Format("NDK_DEBUG={0} APP_PLATFORM={1}", m_Settings.IsDebugConfiguration ? "1" : "0", platformName);
		string vsConfigName = PathUtils.MakeValidName(Services.ProjectSettings2.ConfigurationName, PathUtils.NameKind.Identifier);
		if (!string.IsNullOrEmpty(vsConfigName))
			cmd.Arguments = cmd.Arguments + " VGDB_VSCONFIG=" + vsConfigName;

		if (!string.IsNullOrEmpty(m_Settings.AdditionalBuildArguments))
			cmd.AppendArguments(Services.CommandTransformer.ExpandVariables(m_Settings.AdditionalBuildArguments));

		if (!string.IsNullOrEmpty(extraArguments))
			cmd.AppendArguments(extraArguments);

		if (clean)
			cmd.AppendArguments("clean");

		if (cygwinDir != null)
		{
			// Wraps everything as cmd.exe /c bash --login -c "cd <project> && ndk-build <args>",
			// with the project directory converted to a /cygdrive path.
			string bash = Path.Combine(cygwinDir, "bash.exe");
			cmd.Arguments = string.Format("/c {0} --login -c \"cd {1} && {2} {3}\"", bash, MakeCygwinPath(Services.ProjectDirectory), cmd.Command, cmd.Arguments);
			cmd.Command = "cmd.exe";
		}

		cmd.WorkingDirectory = "$(BuildDir)";

		string projectDir = Services.ExecutablePath;
		// This check runs after the command is assembled, and returning true reports success
		// without running ndk-build.
		if (!Directory.Exists(Path.Combine(projectDir, "jni")) && File.Exists(Path.Combine(projectDir, "CMakeLists.txt")))
		{
			Services.WriteLine("Found CMakeLists.txt. Skipping the manual NDK build.", OutputLineType.Raw);
			return true;
		}

		bool result = Services.ExecuteCommand(cmd, BuildCommandKind.Build, CommandFlags.None, true);
		// The 32-bit host check only runs after a failed build, adding an explanation to the
		// failure output.
		if (!result && Is32BitHostBroken())
		{
			Services.WriteLine("Your Android NDK contains a bug that prevents it from running 32-bit executables on 64-bit systems.", OutputLineType.Warning);
			Services.WriteLine("See this page for instructions how to fix: http://support.example/KB/?ProblemID=host64", OutputLineType.Warning);
		}

		return result;
	}

	public static bool Is32BitHostBroken()
	{
		// Looks in the NDK's build\core\init.mk for the exact HOST_TAG64 line. When the line is
		// present, returns true if any toolchain has prebuilt\windows but no
		// prebuilt\windows-x86_64. A missing line or any I/O error yields false.
		try
		{
			string[] lines = File.ReadAllLines(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath + @"\build\core\init.mk");
			foreach (var l in lines)
			{
				if (l == "HOST_TAG64 := $(HOST_OS_BASE)-$(HOST_ARCH64)")
				{
					foreach (var toolchainDir in Directory.GetDirectories(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath + @"\toolchains"))
					{
						if (Directory.Exists(toolchainDir + @"\prebuilt\windows") && !Directory.Exists(toolchainDir + @"\prebuilt\windows-x86_64"))
							return true;
					}

					return false;
				}
			}

			return false;
		}
		catch
		{
			return false;
		}
	}

	protected bool UpdateDebuggableFlag(bool isDebug)
	{
		// Returns true when the flag already matches, when it is updated, and also when editing is
		// disabled and only warnings are written. Only an exception while loading or saving the
		// manifest returns false.
		try
		{
			var m = new AndroidManifest(manifestPath, false);
			if (m.IsDebuggable != isDebug)
			{
				if (this.m_Settings.DoNotEditAndroidManifest)
				{
					Services.WriteLine(string.Format("Debuggable flag in {0} is set to {1}.", manifestPath, m.IsDebuggable ? "true" : "false"), OutputLineType.Warning);
					Services.WriteLine("Please edit AndroidManifest.xml manually or enable automatic editing from VisualKernel project properties.", OutputLineType.Warning);
				}
				else
				{
					m.IsDebuggable = isDebug;
					m.Save();
					Services.WriteLine(string.Format("Successfully updated debuggable flag in {0} to {1}.", manifestPath, isDebug ? "true" : "false"), OutputLineType.Info);
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			Services.WriteLine("Cannot update debuggable flag in manifest file: " + ex.Message, OutputLineType.Error);
			return false;
		}
	}
}
