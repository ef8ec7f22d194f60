using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The CMake hooks a project subsystem (ESP-IDF, nRF Connect, embedded...) may offer its build:
/// b adds cache and environment variables to the configure command of a project, c adjusts the
/// CMake settings (command, Python environment, build directory) the project is configured with,
/// and RunPreparationAction runs the subsystem's own steps at a stage of the build (before a
/// reconfigure, after a successful build).
/// </summary>
internal interface BuildEventHandler : IRemoteSession
{
	void b(ProjectContext4 project, List<BuildPaths.CMakeVariable> cacheVariables, List<BuildPaths.CMakeVariable> environmentVariables);

	void c(CMakeSettingsHolder settings);

	void RunPreparationAction(SessionState stage, ProjectContext4 context, BuildPaths buildFolder, CMakeBuildSubsystemSettings settings);
}
