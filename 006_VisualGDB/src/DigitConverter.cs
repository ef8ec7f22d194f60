using System;
using System.Runtime.InteropServices;

/// <summary>
/// Provides extension methods on uints
/// </summary>
[global::System.CLSCompliant(false)]
[ComVisible(true)]
public static class DigitConverter
{
    /// <summary>
    /// Converts given <see cref="uint"/> array to <see cref="byte"/>[]
    /// </summary>
    /// <param name="digits">Digits array to convert</param>
    /// <returns>Byte array containing digits in little-endian order</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="digits"/> array is null</exception>
    public static byte[] ToBytes(uint[] digits)
    {
        if (digits == null)
        {
            throw new ArgumentNullException("digits");
        }

        byte[] dwd = new byte[digits.Length * sizeof(uint)];
        // BlockCopy counts bytes and copies memory order, so on little-endian hardware the digit
        // 0x01020304 becomes the bytes 04 03 02 01.
        Buffer.BlockCopy(digits, 0, dwd, 0, dwd.Length);
        return dwd;
    }

    /// <summary>
    /// Converts given byte array to a uint array
    /// </summary>
    /// <param name="bytes">In little-endian order.</param>
    /// <returns>Digits array containing converted bytes</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="bytes"/> is null</exception>
    /// <exception cref="ArgumentException">If array length is not a multiple of 4</exception>
    public static uint[] ToUInts(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException("bytes");
        }

        // Each uint needs four bytes: 8 bytes give 2 uints, and an empty array gives an empty
        // result.
        if (bytes.Length % 4 != 0)
        {
            throw new ArgumentException("math eror", "bytes");
        }

        var vc = new uint[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, vc, 0, bytes.Length);
        return vc;
    }
}
