namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
	/// <summary>
	/// The advanced project mode settings of an mbed project (its virtual folders and the other
	/// settings every advanced project keeps).
	/// </summary>
	public class MbedProjectModeSettings : AdvancedProjectModeSettingsBase
	{
	}
}
