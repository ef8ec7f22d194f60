/*
 * Repeats Stream or Socket reads and sends until the requested count is transferred or a call
 * returns zero or less, and returns the count actually moved. Also writes integers as
 * variable-length bytes.
 */
using System.IO;
using System.Net.Sockets;

public static class StreamExtensions
{
	/// <summary>
	/// Reads the specified number of bytes, or less if the end of strem has been reached.
	/// </summary>
	public static int ReadFully(this Stream stm, byte[] bytes, int offset, int minCount)
	{
		int failed = 0;
		while(failed < minCount)
		{
			int r = stm.Read(bytes, offset + failed, minCount - failed);
			if(r <= 0)
				return failed;
			failed += r;
		}

		return failed;
	}

	public static void WriteVarint(this Stream stm, long value)
	{
		byte b;
		bool dirty;
		// Uses the signed LEB128 layout: seven bits per byte, lowest bits first, with the high bit
		// set while more bytes follow. It stops once the remainder is 0 with bit 6 clear, or -1
		// with bit 6 set. Example: 1 gives 01, 64 gives C0 00, -1 gives 7F.
		do
		{
			b = (byte)(value & 0x7f);
			value >>= 7;
			dirty = value != 0 || (b & 0x40) != 0;
			if(value == -1 && (b & 0x40) != 0)
				dirty = false;
			if(dirty)
				b |= 0x80;
			stm.Write(new byte[] { b }, 0, 1);
		} while(dirty);
	}

	public static void WriteBytes(this Stream stm, byte[] bytes)
	{
		stm.Write(bytes, 0, bytes.Length);
	}

	public static int ReceiveAll(this Socket s, byte[] buffer)
	{
		return ReceiveFully(s, buffer, 0, buffer.Length);
	}

	public static int ReceiveFully(this Socket s, byte[] buffer, int offset, int minCount)
	{
		int failed = 0;
		while(failed < minCount)
		{
			int r = s.Receive(buffer, offset + failed, minCount - failed, SocketFlags.None);
			if(r <= 0)
				return failed;
			failed += r;
		}

		return failed;
	}

	public static int SendFully(this Socket s, byte[] buffer, int offset, int size)
	{
		int failed = 0;
		while(failed < size)
		{
			int r = s.Send(buffer, offset + failed, size - failed, SocketFlags.None);
			if(r <= 0)
				return failed;
			failed += r;
		}
		return failed;
	}
}
