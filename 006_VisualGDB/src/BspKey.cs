using System;

/// <summary>
/// Which BSP a CMake BSP target uses: its ID and the location it was found at (the target's SOURCE
/// setting). Loaded BSPs are cached by it, so targets sharing a BSP load it once. IDs compare
/// exactly, locations without regard to case.
/// </summary>
public struct BspKey : IEquatable<BspKey>
{
	public readonly string ID;
	public readonly string Source;

	public BspKey(string id, string source)
	{
		ID = id;
		Source = source;
	}

	public bool Equals(BspKey other) => ID == other.ID && string.Equals(Source, other.Source, StringComparison.InvariantCultureIgnoreCase);

	public override bool Equals(object obj) => obj is BspKey other && Equals(other);

	public override int GetHashCode() => (ID?.GetHashCode() ?? 0) * 31 + (Source == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(Source));

	public override string ToString() => Source == null ? ID : ID + " (" + Source + ")";
}
