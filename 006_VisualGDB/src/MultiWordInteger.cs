using System;

/// <summary>
/// A signed integer of any size: a sign and a magnitude stored as 32-bit words, least
/// significant first. Length is the number of words in use (0 for zero), Words the words, IsNegative the sign.
/// The divider (IBuildFlagsMerger) works on the words directly and calls Normalize to drop leading
/// zero words afterwards.
/// </summary>
internal sealed class MultiWordInteger
{
	/// <summary>The words of the magnitude, least significant first; may be longer than Length.</summary>
	public uint[] Words;

	/// <summary>The number of words in use.</summary>
	public uint Length;

	/// <summary>True for a negative value. Zero is never negative once normalized.</summary>
	public bool IsNegative;

	/// <summary>Zero.</summary>
	public MultiWordInteger() : this(1, false)
	{
		Length = 0;
	}

	public MultiWordInteger(int value)
	{
		if (value == 0)
		{
			Words = new uint[1];
			return;
		}
		IsNegative = value < 0;
		Words = new uint[] { IsNegative ? (uint)(-(long)value) : (uint)value };
		Length = 1;
	}

	/// <summary>A value of the given number of words, all zero, for a routine to fill in.</summary>
	public MultiWordInteger(uint length, bool negative)
	{
		Words = new uint[Math.Max(1u, length)];
		Length = length;
		IsNegative = negative;
	}

	/// <summary>A copy of another value.</summary>
	public MultiWordInteger(MultiWordInteger other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		Words = new uint[Math.Max(1u, other.Length)];
		Array.Copy(other.Words, Words, other.Length);
		Length = other.Length;
		IsNegative = other.IsNegative;
	}

	/// <summary>
	/// Drops leading zero words from the length; a value that ends up zero loses its sign.
	/// </summary>
	public void Normalize()
	{
		while (Length > 0 && Words[Length - 1] == 0)
			Length--;
		if (Length == 0)
			IsNegative = false;
	}

	/// <summary>The value with its sign turned round.</summary>
	public static MultiWordInteger Negate(MultiWordInteger value)
	{
		var result = new MultiWordInteger(value);
		if (result.Length != 0)
			result.IsNegative = !result.IsNegative;
		return result;
	}

	/// <summary>The value itself, as a new instance.</summary>
	public static MultiWordInteger Copy(MultiWordInteger value) => new MultiWordInteger(value);

	public override string ToString()
	{
		if (Length == 0)
			return "0";

		// Repeated division of a copy of the magnitude by 10^9 gives the decimal digits in
		// groups of nine.
		var words = new uint[Length];
		Array.Copy(Words, words, Length);
		uint length = Length;
		var groups = new System.Collections.Generic.List<uint>();
		while (length > 0)
		{
			ulong rest = 0;
			for (int i = (int)length - 1; i >= 0; i--)
			{
				ulong current = (rest << 32) | words[i];
				words[i] = (uint)(current / 1000000000);
				rest = current % 1000000000;
			}
			groups.Add((uint)rest);
			while (length > 0 && words[length - 1] == 0)
				length--;
		}

		var text = new System.Text.StringBuilder(IsNegative ? "-" : "");
		text.Append(groups[groups.Count - 1]);
		for (int i = groups.Count - 2; i >= 0; i--)
			text.Append(groups[i].ToString("D9"));
		return text.ToString();
	}
}
