/// <summary>
/// One entry of a terminal's popup list (a suggestion, a history command): its text and icon,
/// a note shown beside the text, and what the entry stands for (shown in its tooltip).
/// </summary>
public class PopupItem
{
	public string Text;
	public VirtualTerminalPopupItemIcon Icon;
	public string ExtraText;
	public VisualTTY.VirtualTerminalPopupSummary Summary;

	public VirtualTerminalPopupItemIcon ItemIcon
	{
		get => Icon;
		set => Icon = value;
	}

	public VisualTTY.VirtualTerminalPopupSummary EntryInfo
	{
		get => Summary;
		set => Summary = value;
	}

	public override string ToString() => Text;
}
