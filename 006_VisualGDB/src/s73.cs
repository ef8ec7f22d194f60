using System;

/// <summary>
/// A signed integer of any size: a sign and a magnitude stored as 32-bit words, least
/// significant first. s1 is the number of words in use (0 for zero), o2 the words, n1 the sign.
/// The divider (IBuildFlagsMerger) works on the words directly and calls n to drop leading
/// zero words afterwards.
/// </summary>
internal sealed class s73
{
	/// <summary>The words of the magnitude, least significant first; may be longer than s1.</summary>
	public uint[] o2;

	/// <summary>The number of words in use.</summary>
	public uint s1;

	/// <summary>True for a negative value. Zero is never negative once normalized.</summary>
	public bool n1;

	/// <summary>Zero.</summary>
	public s73() : this(1, false)
	{
		s1 = 0;
	}

	public s73(int value)
	{
		if (value == 0)
		{
			o2 = new uint[1];
			return;
		}
		n1 = value < 0;
		o2 = new uint[] { n1 ? (uint)(-(long)value) : (uint)value };
		s1 = 1;
	}

	/// <summary>A value of the given number of words, all zero, for a routine to fill in.</summary>
	public s73(uint length, bool negative)
	{
		o2 = new uint[Math.Max(1u, length)];
		s1 = length;
		n1 = negative;
	}

	/// <summary>A copy of another value.</summary>
	public s73(s73 other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		o2 = new uint[Math.Max(1u, other.s1)];
		Array.Copy(other.o2, o2, other.s1);
		s1 = other.s1;
		n1 = other.n1;
	}

	/// <summary>
	/// Drops leading zero words from the length; a value that ends up zero loses its sign.
	/// </summary>
	public void n()
	{
		while (s1 > 0 && o2[s1 - 1] == 0)
			s1--;
		if (s1 == 0)
			n1 = false;
	}

	/// <summary>The value with its sign turned round.</summary>
	public static s73 l1(s73 value)
	{
		var result = new s73(value);
		if (result.s1 != 0)
			result.n1 = !result.n1;
		return result;
	}

	/// <summary>The value itself, as a new instance.</summary>
	public static s73 h(s73 value) => new s73(value);

	public override string ToString()
	{
		if (s1 == 0)
			return "0";

		// Repeated division of a copy of the magnitude by 10^9 gives the decimal digits in
		// groups of nine.
		var words = new uint[s1];
		Array.Copy(o2, words, s1);
		uint length = s1;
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

		var text = new System.Text.StringBuilder(n1 ? "-" : "");
		text.Append(groups[groups.Count - 1]);
		for (int i = groups.Count - 2; i >= 0; i--)
			text.Append(groups[i].ToString("D9"));
		return text.ToString();
	}
}
