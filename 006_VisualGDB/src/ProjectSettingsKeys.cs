/// <summary>
/// The output panes a project writes to: build output, CMake configuration, custom actions run
/// from shortcuts, the SDK configuration and the events of a kernel project's loads.
/// </summary>
public enum ProjectSettingsKeys
{
	Build,
	CMake,
	CustomShortcuts,
	SdkConfig,
	KernelEventsPane,
}
