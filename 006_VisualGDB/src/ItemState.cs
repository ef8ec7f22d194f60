/// <summary>
/// Whether a tree node takes the items dragged onto it.
/// </summary>
public enum ItemState
{
	Rejected,
	Accepted,
}
