/// <summary>
/// The icon in the title of a smart terminal's popup list.
/// </summary>
public enum VirtualTerminalPopupIcon
{
	Suggestions,
	History,
}
