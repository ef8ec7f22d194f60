/// <summary>
/// What the user may do with a node of the project tree: a, nothing (a fixed node such as a
/// library that came with the platform, which cannot be removed or renamed); b, run the
/// commands of its group; c, edit it like any user item (rename, remove).
/// </summary>
public enum ItemEditPolicy
{
	a,
	b,
	c,
}
