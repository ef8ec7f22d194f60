using System;
using System.Text;

/// <summary>
/// UTF8 extension encoder class. It can handle undecoded multi-byte characters on borders of the byte buffer.
/// It can handle decoding unicode characters on the sizes of incoming data chunks.
/// </summary>
public class Utf8Decoder
{
    #region Variables

    /// <summary>Non-decoded bytes from the previous string</summary>
    private byte[] mStore = new byte[10];

    /// <summary>Number of bytes in the storage</summary>
    private int mCount = 0;

    #endregion



    #region Methods

    /// <summary>
    /// Returns how many bytes a UTF8 character of this indicator takes.
    /// </summary>
    /// <param name="first">First byte of a character</param>
    /// <returns>Number of bytes describing a UTF8 character</returns>
    private int GetCharLength(byte first)
    {
        // The bits after the leading 1 are tested, counting ones until a zero. For 0xE2 (1110
        // 0010), bit 0x10 is zero at i=3, so the length is 3.
        byte mask = 0x40;
        const byte maxidx = 6;
        // ASCII bytes are single-byte characters.
        if (first < 0x80)
            return 1;
        for (byte i = 1; i <= maxidx; i++, mask >>= 1)
        {
            // A continuation byte (10xxxxxx) has bit 0x40 clear, so it counts as length 1 and
            // scanning moves on by one byte.
            if ((first & mask) == 0)
                return i;
        }
        // A byte of all ones is capped at 6.
        return maxidx;
    }

    /// <summary>
    /// Returns the number of bytes from a possibly incomplete UTF8 character.
    /// </summary>
    /// <param name="buffer">Buffer of the bytes</param>
    /// <param name="start">Start of the checking</param>
    /// <param name="end">End of the checking</param>
    /// <returns>The number of bytes from an incomplete UTF8 character</returns>
    private int GetIncompleteCharLength(byte[] buffer, int start, int end)
    {
        // Walks whole characters from start. Only the last character can overrun end, and its byte
        // count is returned.
        int ipos = start, ncharlen;
        while (ipos < end)
        {
            ncharlen = GetCharLength(buffer[ipos]);
            if (ncharlen <= 0)
                ncharlen = 1; // To prevent a crash
            // For example, a 3-byte lead found two bytes before end returns 2.
            if (ipos + ncharlen > end)
                return end - ipos;
            ipos += ncharlen;
        }
        return 0;
    }

    /// <summary>
    /// Decodes a string from UTF8 format to Unicode including the bytes from the previous chunk
    /// if they together build a whole UTF8 character.
    /// </summary>
    /// <param name="buffer">Contains the bytes to decode</param>
    /// <param name="start">index of the first byte to consider</param>
    /// <param name="count">Number of bytes in the next chunk (count after start)</param>
    /// <returns>Decoded string</returns>
    public string Decode(byte[] buffer, int start, int count)
    {
        int ninc;
        // Bytes held from the last chunk go in front of the new ones, so a split character is
        // joined again.
        if (this.mCount != 0)
        {
            // Addition from the previous read
            byte[] newbuffer = new byte[this.mStore.Length + count];
            this.mStore.CopyTo(newbuffer, 0);
            Array.Copy(buffer, start, newbuffer, this.mCount, count);
            count += this.mCount;
            buffer = newbuffer;
            start = 0;
            this.mCount = 0;
        }
        // Trailing bytes of an unfinished character are held back for the next call and left out
        // of this string.
        ninc = GetIncompleteCharLength(buffer, start, start + count);
        if (ninc != 0)
        {
            this.mCount = Math.Min(ninc, mStore.Length);
            Array.Copy(buffer, start + count - this.mCount, this.mStore, 0, this.mCount);
            count -= this.mCount;
        }
        try
        {
            return Encoding.UTF8.GetString(buffer, start, count);
        }
        catch
        {
            // If UTF8 decoding throws, the same bytes are read as ASCII.
            return Encoding.ASCII.GetString(buffer, start, count);
        }
    }

    #endregion
}
