/// <summary>
/// The drop-down buttons of the project toolbar whose menus a node fills: the run menu, the
/// debug setup menu and the startup target list.
/// </summary>
internal enum DropDownCommands
{
	Run,
	DebugSetup,
	StartupTarget,
}
