/// <summary>
/// The host context of the add-in inside the IDE. Its session host finds the subsystems (and with
/// them the types of the settings files) in the add-in's library, as the command-line program's
/// host does; it becomes the process's context, so that settings read anywhere in the add-in
/// (HostHelpers.AppServices) know those types. Its project registry is the add-in's IDE-side
/// host (the package host's KernelContext, which starts the add-in on first use); its session
/// observer is that host's session manager.
/// </summary>
internal class HostSettings : HostHelpers.HostContext, IHostServices
{
	public HostSettings()
		: base(new VisualGDBHost.CommandLineHost())
	{
		HostHelpers.DefaultContext = this;
	}

	IGdbSessionHost IHostServices.ProjectRegistry => (ServiceLocator.Instance as VisualKernelHost)?.KernelContext as IGdbSessionHost;

	/// <summary>The add-in's session manager (the debug events of its IDE-side host) shows the session window of each gdb session.</summary>
	IDebugSessionObserver IHostServices.SessionObserver => ServiceLocator.Instance?.GetDebugEvents() as IDebugSessionObserver;
}
