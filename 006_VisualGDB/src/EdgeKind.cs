/// <summary>
/// Edges of the code graph that are not named by a raw reference category of the engine.
/// </summary>
public static class EdgeKind
{
	/// <summary>A plain reference (e.g. a write access); it cannot be walked back.</summary>
	public static readonly EdgeDef Reference = new EdgeDef(EdgeType.EdgeReference, false);
}
