using System;

/// <summary>
/// Identifies a BSP to load for a CMake project: its ID (b) and the SOURCE location of an
/// in-place BSP (a). Equal descriptors share one loaded BSP.
/// </summary>
internal struct w81 : IEquatable<w81>
{
	public readonly string b;
	public readonly string a;

	public w81(string id, string source)
	{
		b = id;
		a = source;
	}

	public bool Equals(w81 other) => string.Equals(b, other.b, StringComparison.Ordinal) && string.Equals(a, other.a, StringComparison.Ordinal);

	public override bool Equals(object obj) => obj is w81 other && Equals(other);

	public override int GetHashCode() => ((b?.GetHashCode() ?? 0) * 397) ^ (a?.GetHashCode() ?? 0);

	public override string ToString() => a == null ? b : b + " (" + a + ")";
}
