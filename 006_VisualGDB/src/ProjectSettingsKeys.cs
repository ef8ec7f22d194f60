/// <summary>
/// The output panes a project writes to: build output, CMake configuration, custom actions run
/// from shortcuts, and the SDK configuration.
/// </summary>
public enum ProjectSettingsKeys
{
	Build,
	CMake,
	CustomShortcuts,
	SdkConfig,
}
