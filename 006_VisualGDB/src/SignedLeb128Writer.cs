/*
 * Writes a signed integer to a stream as signed LEB128, seven bits per byte, low bits first.
 */
using System.IO;

public class SignedLeb128Writer
{
	public static void WriteSignedLeb128(Stream stm, long num)
    {
        byte b;
        bool hasBit7;
        do
        {
            b = (byte)(num & 127);
            num >>= 7;
            // Stops once the remaining bits all equal bit 6 of this byte; for example, -1 emits
            // the single byte 0x7F.
            hasBit7 = (num != 0 || (b & 64) != 0) && (num != -1 || (b & 64) == 0);
            if (hasBit7)
                b |= 128; //bit 7
            stm.Write(new byte[] { b }, 0, 1);
        } while (hasBit7);
    }
}
