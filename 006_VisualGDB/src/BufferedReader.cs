using System;
using System.IO;
using System.Text;

/// <summary>
/// Reads the binary records of the sync helper from its output stream: a one-byte record kind,
/// little-endian 32- and 64-bit numbers and strings as a 32-bit byte count followed by UTF-8
/// bytes, the same encoding in which the sync engine writes to the helper.
/// </summary>
public class BufferedReader
{
    readonly Stream stream;
    readonly byte[] buffer;
    int position, length;

    public BufferedReader(Stream stream, int bufferSize)
    {
        this.stream = stream;
        buffer = new byte[bufferSize];
    }

    public StatusCode2 ReadRecord()
    {
        return (StatusCode2)ReadBytes(1)[0];
    }

    public int ReadInt()
    {
        return BitConverter.ToInt32(ReadBytes(4), 0);
    }

    public long ReadLong()
    {
        return BitConverter.ToInt64(ReadBytes(8), 0);
    }

    public string ReadString()
    {
        int count = ReadInt();
        if (count < 0)
            throw new InvalidDataException("Negative string length in the sync helper output");
        return Encoding.UTF8.GetString(ReadBytes(count));
    }

    /// <summary>
    /// Throws EndOfStreamException when the stream ends before count bytes.
    /// </summary>
    byte[] ReadBytes(int count)
    {
        byte[] result = new byte[count];
        int done = 0;
        while (done < count)
        {
            if (position == length)
            {
                length = stream.Read(buffer, 0, buffer.Length);
                position = 0;
                if (length <= 0)
                {
                    length = 0;
                    throw new EndOfStreamException("The sync helper output ended in the middle of a record");
                }
            }
            int chunk = Math.Min(count - done, length - position);
            Array.Copy(buffer, position, result, done, chunk);
            position += chunk;
            done += chunk;
        }
        return result;
    }
}
