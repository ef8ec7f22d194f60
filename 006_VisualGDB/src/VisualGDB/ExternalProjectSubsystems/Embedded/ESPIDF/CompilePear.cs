using System;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using MeldeTia.Tools;

/// <summary>
/// Keeps the flashing variables of a project built by the older (make-based) ESP-IDF build
/// system in step with its builds. The debugger programs the chip with esptool.py using these
/// variables (the binaries with their flash offsets, the flash mode, frequency and size). They are
/// dropped when a build starts (RemoveYellowColor), so that a failed build leaves none pointing at
/// stale binaries, and computed again from the flasher_args.json file a successful build writes
/// (SetupEnvironmentVariables).
/// </summary>
internal class CompilePear
{
	readonly ProjectContext4 _Context;

	public CompilePear(ProjectContext4 context)
	{
		_Context = context;
	}

	IDELevelProjectInfoForDebugging DebugInfo => ((ProjectInfo2)_Context).BuildInfo as IDELevelProjectInfoForDebugging;

	/// <summary>Drops the flashing variables of the previous build.</summary>
	public void RemoveYellowColor()
	{
		var info = DebugInfo;
		if (info != null)
			info.AdditionalEmbeddedVariables = null;
	}

	/// <summary>
	/// Computes the flashing variables from the flasher arguments the build wrote to its output
	/// directory: each flash file is given with its offset, after the write_flash options, and
	/// esptool.py is run from the SDK through the build's bash environment. Older SDKs write no
	/// flasher_args.json; the project then keeps no flashing variables.
	/// </summary>
	public void SetupEnvironmentVariables(ESPIDFEnvironment env)
	{
		var info = DebugInfo;
		if (info == null)
			return;

		try
		{
			string outputDir = Path.Combine(_Context.ExecutablePath, env.BuildDirName);
			string argsFile = Path.Combine(outputDir, "flasher_args.json");
			if (!File.Exists(argsFile))
				return;

			var flasherArgs = (ESPIDFFlasherArgs)JsonTools.Deserialize(typeof(ESPIDFFlasherArgs), File.ReadAllText(argsFile));
			// The binaries are named relative to the output directory, as the bash side sees it.
			string bashOutputDir = env.ProjectDir + "/" + env.BuildDirName.Replace('\\', '/');
			var commandLine = string.Join(" ", flasherArgs.write_flash_args.EnsureNotNull()
				.Concat(flasherArgs.flash_files.EnsureNotNull().SelectMany(f => new[] { f.Key, bashOutputDir + "/" + f.Value })));
			string scriptPath = env.SdkPath + "/components/esptool_py/esptool/esptool.py";
			info.AdditionalEmbeddedVariables = EsptoolCommand.Parse(commandLine, scriptPath).GetSysVars(_Context, env, true);
		}
		catch (Exception ex)
		{
			Diagnostics2.Instance.LogException(ex, "Failed to compute the ESP-IDF flashing variables");
		}
	}
}
