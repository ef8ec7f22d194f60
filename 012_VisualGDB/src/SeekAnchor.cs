/// <summary>
/// Where a disassembly reader's move starts: the beginning, the current position, the end, or a
/// given address (GoTo).
/// </summary>
public enum SeekAnchor
{
	FromBeginning,
	FromCurrentPosition,
	FromEnd,
	GoTo,
}
