/// <summary>
/// The output panes of the session host (IGdbSessionHost.GetOutputPane): the general VisualKernel
/// pane, the diagnostics pane (the same pane) and the pane of the debug session. The names callers
/// give the pane they write to (build output, CMake configuration, custom actions run from
/// shortcuts, the SDK configuration) are the general pane; the events of a kernel project's loads
/// go with the debug session.
/// </summary>
public enum ProjectSettingsKeys
{
	General,
	Diagnostics,
	Session,

	Build = General,
	CMake = General,
	CustomShortcuts = General,
	SdkConfig = General,
	KernelEventsPane = Session,
}
