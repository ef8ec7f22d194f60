using System;
using System.Linq;

/// <summary>
/// Reads command ID ranges from command enums: a member that starts a range (for instance the
/// dynamic menu entries) owns the IDs up to the next member of the enum, or up to the end of its
/// block of 0x100 IDs when it is the last member.
/// </summary>
internal static class EnumHelpers
{
	const long BlockSize = 0x100;

	/// <summary>How many command IDs the range starting at the given member spans; null when the value is not a member of its enum.</summary>
	public static int? GetRangeSize<TEnum>(TEnum first)
	{
		Type type = typeof(TEnum);
		if (!type.IsEnum || !Enum.IsDefined(type, first))
			return null;

		long start = Convert.ToInt64(first);
		long next = Enum.GetValues(type).Cast<object>().Select(v => Convert.ToInt64(v)).Where(v => v > start).DefaultIfEmpty(long.MaxValue).Min();
		long blockEnd = (start / BlockSize + 1) * BlockSize;
		return (int)(Math.Min(next, blockEnd) - start);
	}

	/// <summary>The same as GetRangeSize.</summary>
	public static int? b<TEnum>(TEnum first)
	{
		return GetRangeSize(first);
	}
}
