using System.Numerics;

/// <summary>
/// The divider of multi-word integers (MultiWordInteger) that MergeFlags uses: a one-word divisor goes
/// through the word routines of IntegerDivider, a longer one through long division of the
/// magnitudes.
/// </summary>
sealed partial class BasicIntegerDivider
{
	/// <summary>
	/// Divides the magnitude dividend (dividendLength words) by divisor (divisorLength words).
	/// Writes the quotient words when asked (MergeOptions.b) and returns their count; writes the
	/// remainder words when asked (MergeOptions.c) and leaves their count in dividendLength.
	/// comparison is the result of comparing the two magnitudes, -2 when not yet known; buffer is
	/// not needed here.
	/// </summary>
	public override unsafe uint MergeBuffers(uint[] dividend, uint[] remainder, ref uint dividendLength, uint[] divisor, uint[] buffer, uint divisorLength, uint[] quotient, MergeOptions flags, int comparison)
	{
		bool wantQuotient = (flags & MergeOptions.b) != 0;
		bool wantRemainder = (flags & MergeOptions.c) != 0;

		if (divisorLength == 1 || dividendLength == 0)
		{
			fixed (uint* pDividend = dividend, pRemainder = remainder, pDivisor = divisor, pQuotient = quotient)
			{
				uint length = dividendLength;
				uint result = MergeBuffersUnsafe(pDividend, pRemainder, ref length, pDivisor, null, divisorLength, pQuotient, flags, comparison);
				if (result != uint.MaxValue)
				{
					dividendLength = length;
					return result;
				}
			}
		}

		if (comparison == -2)
			comparison = WordArithmetic.Compare(dividend, dividendLength, divisor, divisorLength);

		if (comparison < 0)
		{
			if (wantRemainder)
				System.Array.Copy(dividend, remainder, dividendLength);
			return 0;
		}
		if (comparison == 0)
		{
			if (wantQuotient)
				quotient[0] = 1;
			if (wantRemainder)
				dividendLength = 0;
			return 1;
		}

		BigInteger q = BigInteger.DivRem(ToBigInteger(dividend, dividendLength), ToBigInteger(divisor, divisorLength), out BigInteger r);

		uint quotientLength = wantQuotient ? WriteWords(q, quotient) : 0;
		if (wantRemainder)
			dividendLength = WriteWords(r, remainder);
		return quotientLength;
	}

	static BigInteger ToBigInteger(uint[] words, uint length)
	{
		var bytes = new byte[length * 4 + 1];
		for (uint i = 0; i < length; i++)
		{
			bytes[i * 4] = (byte)words[i];
			bytes[i * 4 + 1] = (byte)(words[i] >> 8);
			bytes[i * 4 + 2] = (byte)(words[i] >> 16);
			bytes[i * 4 + 3] = (byte)(words[i] >> 24);
		}
		// The extra zero byte keeps the value positive.
		return new BigInteger(bytes);
	}

	/// <summary>Writes a non-negative value as words, least significant first; returns the count.</summary>
	static uint WriteWords(BigInteger value, uint[] words)
	{
		byte[] bytes = value.ToByteArray();
		uint count = 0;
		for (int i = 0; i < words.Length; i++)
		{
			uint word = 0;
			for (int b = 3; b >= 0; b--)
			{
				int index = i * 4 + b;
				word = (word << 8) | (index < bytes.Length ? bytes[index] : 0u);
			}
			words[i] = word;
			if (word != 0)
				count = (uint)i + 1;
		}
		return count;
	}
}
