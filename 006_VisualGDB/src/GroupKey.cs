using System;

/// <summary>
/// The package a software component comes from (its vendor and pack name), by which the
/// dependency resolver groups components; equal when both parts match, ignoring case.
/// </summary>
public struct GroupKey : IEquatable<GroupKey>
{
	public readonly string Vendor;
	public readonly string Name;

	public GroupKey(string vendor, string name)
	{
		Vendor = vendor ?? "";
		Name = name ?? "";
	}

	public bool Equals(GroupKey other) =>
		string.Equals(Vendor ?? "", other.Vendor ?? "", StringComparison.OrdinalIgnoreCase) &&
		string.Equals(Name ?? "", other.Name ?? "", StringComparison.OrdinalIgnoreCase);

	public override bool Equals(object obj) => obj is GroupKey other && Equals(other);

	public override int GetHashCode() =>
		StringComparer.OrdinalIgnoreCase.GetHashCode(Vendor ?? "") * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "");

	public static bool operator ==(GroupKey a, GroupKey b) => a.Equals(b);
	public static bool operator !=(GroupKey a, GroupKey b) => !a.Equals(b);

	public override string ToString() => Vendor + "." + Name;
}
