/// <summary>
/// Fills the children of a node when it is first expanded (or materialized), so that large or
/// expensive trees are built only as far as the user opens them.
/// </summary>
public delegate void ChildProvider(GridNode node);
