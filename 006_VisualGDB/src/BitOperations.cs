using System;
using System.Runtime.InteropServices;

[CLSCompliant(false)]
[ComVisible(true)]
public static class BitOperations
{
    /// <summary>
    /// Count leading zeros
    /// <br />
    /// Returns 32 if the argument is 0
    /// </summary>
    public static int LeadingZeroCount(uint x)
    {
        if (x == 0)
        {
            return 32;
        }

        // Each step shifts the top set bit upward. bits starts at 1 and the final bit 31 is
        // subtracted, so x = 1 gives 31.
        int bits = 1;
        if (x >> 16 == 0)
        {
            bits += 16;
            x <<= 16;
        }

        if (x >> 24 == 0)
        {
            bits += 8;
            x <<= 8;
        }

        if (x >> 28 == 0)
        {
            bits += 4;
            x <<= 4;
        }

        if (x >> 30 == 0)
        {
            bits += 2;
            x <<= 2;
        }
        return bits - (int)(x >> 31);
    }

    /// <summary>
    /// Returns the index of the highest set bit, or -1 for 0
    /// </summary>
    public static int Log2Floor(uint x)
    {
        return 31 - LeadingZeroCount(x);
    }

    /// <summary>
    /// Returns the base-2 logarithm rounded up
    /// </summary>
    public static int CeilingLog2(uint x)
    {
        int bits = Log2Floor(x);
        // CeilingLog2(5) is 3. For 0 the shift count -1 is masked to 31, so the result is 0.
        if (x != 1u << bits) //не степень двойки
        {
            bits++;
        }
        return bits;
    }
}
