/// <summary>
/// What the Android debug settings page leaves for the debug subsystem to do when the project
/// properties are applied: GdbLauncherAddPending asks for the gdbserver launcher to be added to
/// the app (the page switched to starting gdbserver by hand).
/// </summary>
internal class AndroidDebugSubsystemPendingChanges
{
	public bool GdbLauncherAddPending;
}
