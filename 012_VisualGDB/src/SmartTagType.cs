/// <summary>
/// Kind of a smart tag: an ephemeral tag goes away when the caret leaves the span, a factoid one
/// stays attached to it.
/// </summary>
public enum SmartTagType
{
	Factoid,
	Ephemeral,
}
