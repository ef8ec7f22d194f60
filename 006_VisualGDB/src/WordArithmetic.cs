/// <summary>
/// Word-level routines on the magnitudes of multi-word integers (MultiWordInteger): comparison and division
/// by a single word. Magnitudes are 32-bit words, least significant first, with a length that
/// has no leading zero words.
/// </summary>
internal static class WordArithmetic
{
	/// <summary>
	/// Compares two magnitudes: -1 when the first is smaller, 0 when equal, 1 when larger.
	/// </summary>
	public static unsafe int Compare(uint[] left, uint leftLength, uint[] right, uint rightLength)
	{
		fixed (uint* l = left, r = right)
			return ComparePointers(l, leftLength, r, rightLength);
	}

	/// <summary>Compares two magnitudes given by pointers; the result is as for Compare.</summary>
	public static unsafe int ComparePointers(uint* left, uint leftLength, uint* right, uint rightLength)
	{
		if (leftLength != rightLength)
			return leftLength < rightLength ? -1 : 1;

		for (long i = (long)leftLength - 1; i >= 0; i--)
		{
			if (left[i] != right[i])
				return left[i] < right[i] ? -1 : 1;
		}
		return 0;
	}

	/// <summary>
	/// Divides a magnitude by one word, writing the quotient words. Returns the quotient's length
	/// without leading zero words and gives the remainder in rest.
	/// </summary>
	public static unsafe uint DivideByWord(uint* dividend, uint length, uint divisor, uint* quotient, out uint rest)
	{
		ulong remainder = 0;
		for (long i = (long)length - 1; i >= 0; i--)
		{
			ulong current = (remainder << 32) | dividend[i];
			quotient[i] = (uint)(current / divisor);
			remainder = current % divisor;
		}
		rest = (uint)remainder;

		uint quotientLength = length;
		while (quotientLength > 0 && quotient[quotientLength - 1] == 0)
			quotientLength--;
		return quotientLength;
	}

	/// <summary>The remainder of a magnitude divided by one word.</summary>
	public static unsafe uint RemainderByWord(uint* dividend, uint length, uint divisor)
	{
		ulong remainder = 0;
		for (long i = (long)length - 1; i >= 0; i--)
			remainder = ((remainder << 32) | dividend[i]) % divisor;
		return (uint)remainder;
	}
}
