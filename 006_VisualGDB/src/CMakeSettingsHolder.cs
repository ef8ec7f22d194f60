/*
 * Groups what a CMake build step needs: the workspace, CMake subsystem settings, the project-mode
 * extension, input and output CMake variables, the project name, a PythonEnvironment held as
 * Toolchain, and the build directory.
 */
using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Build.CMake;

internal class CMakeSettingsHolder
{
    public ProjectContext4 Workspace;
    public CMakeBuildSubsystemSettings Settings;
    public ICMakeProjectModeSettingsExtension ProjectModeSettings;
    public List<BuildPaths.CMakeVariable> Inputs;
    public List<BuildPaths.CMakeVariable> Outputs;
    public string ProjectName;
    public PythonEnvironment Toolchain;
    public string BuildDirectory;
}
