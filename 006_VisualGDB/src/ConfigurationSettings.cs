/// <summary>
/// One build configuration of a project as its build subsystem reads it from the project files.
/// </summary>
internal interface ConfigurationSettings
{
	/// <summary>The build subsystem factory of the project these files belong to; it makes the settings of new configurations.</summary>
	IBuildSubsystemFactory ProjectContext { get; }
}
