internal partial interface ConfigurationSettings
{
	/// <summary>The build subsystem factory of the project these files belong to; it makes the settings of new configurations.</summary>
	IBuildSubsystemFactory ProjectContext { get; }
}
