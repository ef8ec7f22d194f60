/// <summary>
/// Where new lines go relative to the given position.
/// </summary>
public enum InsertMode
{
	Before,
	After,
}
