using System;

/// <summary>
/// An edge of the code graph as the call hierarchy walks it: its type, and whether the engine
/// can walk it in the opposite direction too.
/// </summary>
public struct EdgeDef : IEquatable<EdgeDef>
{
	public readonly EdgeType Type;
	public readonly bool IsReverseable;

	public EdgeDef(EdgeType type, bool isReverseable)
	{
		Type = type;
		IsReverseable = isReverseable;
	}

	/// <summary>
	/// The edge for a raw reference category reported by the code engine. Categories the engine
	/// names are walkable both ways; a plain reference is not.
	/// </summary>
	public static EdgeDef FromNode(ExitCode rawCategory)
	{
		var type = (EdgeType)(int)rawCategory;
		bool known = Enum.IsDefined(typeof(EdgeType), type) && type != EdgeType.EdgeReference;
		return new EdgeDef(type, known);
	}

	public bool Equals(EdgeDef other) => Type == other.Type && IsReverseable == other.IsReverseable;
	public override bool Equals(object obj) => obj is EdgeDef other && Equals(other);
	public override int GetHashCode() => ((int)Type << 1) | (IsReverseable ? 1 : 0);

	public override string ToString() => Type.ToString();
}
