using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// One build configuration of a CMake project as its build subsystem reads it: the CMake
/// settings of the configuration, the kind of its main target (as the CMakeLists.txt defines
/// it), the configuration name and the project directory.
/// </summary>
internal class CMakeBuildTarget : ConfigurationSettings
{
	readonly CMakeProjectBuilder _Builder;
	readonly CMakeBuildSubsystemSettings _Settings;

	public CMakeBuildTarget(CMakeProjectBuilder builder, CMakeBuildSubsystemSettings settings, ProjectTargetType targetType, string configurationName, string projectDirectory)
	{
		_Builder = builder;
		_Settings = settings;
		TargetType = targetType;
		ConfigurationName = configurationName;
		ProjectDirectory = projectDirectory;
	}

	/// <summary>What the main target builds: an executable, a static or a shared library.</summary>
	public ProjectTargetType TargetType { get; }

	public string ConfigurationName { get; }

	public string ProjectDirectory { get; }

	/// <summary>The CMake settings of the configuration.</summary>
	public CMakeBuildSubsystemSettings Settings => _Settings;

	/// <summary>Makes the settings of new configurations of the project.</summary>
	public CMakeProjectBuilder Builder => _Builder;

	public IBuildSubsystemFactory ProjectContext => _Builder;
}
