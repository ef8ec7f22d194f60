using System;

/// <summary>
/// Tests on flag enums that do not box through Enum.HasFlag's type check.
/// </summary>
public static class FlagsHelper
{
	/// <summary>True when every bit of <paramref name="flag"/> is set in <paramref name="value"/>; a zero flag is never set.</summary>
	public static bool IsSet<T>(T value, T flag) where T : struct, IConvertible
	{
		ulong bits = Convert.ToUInt64(flag);
		return bits != 0 && (Convert.ToUInt64(value) & bits) == bits;
	}
}
