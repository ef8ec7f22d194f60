/// <summary>
/// One build configuration of a project as its build subsystem reads it from the project files.
/// </summary>
internal partial interface ConfigurationSettings
{
}
