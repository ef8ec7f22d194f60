/*
 * Reverses a byte range in place, but only when the flag is set.
 */
using System;

public static class ArrayEndianness
{
	public static void ReverseBytes(bool tag, byte[] bytes, int offset, int count)
	{
		if (tag)
			Array.Reverse(bytes, offset, count);
	}
}
