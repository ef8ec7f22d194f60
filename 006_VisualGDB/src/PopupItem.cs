/// <summary>
/// One entry of a terminal's popup list (a suggestion, a history command): its text and icon.
/// </summary>
public class PopupItem
{
	public string Text;
	public VirtualTerminalPopupItemIcon Icon;

	public override string ToString() => Text;
}
