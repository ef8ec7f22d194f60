/// <summary>
/// The icon of one entry of a smart terminal's popup list.
/// </summary>
public enum VirtualTerminalPopupItemIcon
{
	Command,
	File,
	Directory,
	Option,
}
