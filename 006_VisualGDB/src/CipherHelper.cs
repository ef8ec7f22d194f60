using System;
using System.Numerics;

/// <summary>
/// The public-key step of the registration key check: a block raised to a power modulo a
/// modulus (as an RSA signature is checked), all three given as unsigned big-endian bytes.
/// </summary>
internal static class CipherHelper
{
	/// <summary>
	/// data to the power exponent, modulo modulus; the result is big-endian and as long as the
	/// modulus (padded with leading zeros).
	/// </summary>
	public static byte[] c(byte[] data, byte[] modulus, byte[] exponent)
	{
		var m = FromBigEndian(modulus);
		if (m.IsZero)
			throw new ArgumentException("The modulus is zero");
		var result = BigInteger.ModPow(FromBigEndian(data), FromBigEndian(exponent), m);
		return ToBigEndian(result, modulus.Length);
	}

	static BigInteger FromBigEndian(byte[] bytes)
	{
		// BigInteger reads little-endian two's complement: reverse, and add a zero byte so the
		// number stays positive.
		var little = new byte[bytes.Length + 1];
		for (int i = 0; i < bytes.Length; i++)
			little[i] = bytes[bytes.Length - 1 - i];
		return new BigInteger(little);
	}

	static byte[] ToBigEndian(BigInteger value, int length)
	{
		var little = value.ToByteArray();
		var result = new byte[length];
		for (int i = 0; i < little.Length && i < length; i++)
			result[length - 1 - i] = little[i];
		return result;
	}
}
