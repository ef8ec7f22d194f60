/*
 * Settings for importing a Linux project: source mode, build and clean commands, executable path
 * relative to the build, arguments, encoded working directory and CMake options.
 */
using GDBController;
using ZalmeZa.Commands;
using VisualGDB.WPF.Wizards.Common;

namespace VisualGDB.Wizard.Linux
{
	public struct LinuxImportedProjectSettings
	{
		public SourceImportMode SourceMode;
		public CommandLineAction BuildCommand, CleanCommand;
		public string MainExecutable_RelativeToBuild, MainExecutableArgs, DebugWorkingDir_Encoded;
		public CMakeImportSettings CMake;
	}
}
