using System;

/// <summary>
/// Identifies a BSP to load for a CMake project: its ID and the SOURCE location of an
/// in-place BSP (Source). Equal descriptors share one loaded BSP.
/// </summary>
internal struct BspDescriptor : IEquatable<BspDescriptor>
{
	public readonly string ID;
	public readonly string Source;

	public BspDescriptor(string id, string source)
	{
		ID = id;
		Source = source;
	}

	public bool Equals(BspDescriptor other) => string.Equals(ID, other.ID, StringComparison.Ordinal) && string.Equals(Source, other.Source, StringComparison.Ordinal);

	public override bool Equals(object obj) => obj is BspDescriptor other && Equals(other);

	public override int GetHashCode() => ((ID?.GetHashCode() ?? 0) * 397) ^ (Source?.GetHashCode() ?? 0);

	public override string ToString() => Source == null ? ID : ID + " (" + Source + ")";
}
