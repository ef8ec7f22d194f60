using System;
using System.IO;
using System.Text;

namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// One packet of the test report stream. A packet is sent as a frame: a length byte (or 255
	/// followed by a 4-byte little-endian length for 255 bytes or more), then the packet type
	/// byte and the packet's own data; the length counts the type byte and the data. This is the
	/// framing the report readers take frames apart by.
	/// </summary>
	public abstract class TestPacket
	{
		public const byte TestStartingType = 1;
		public const byte TestEndedType = 2;
		public const byte TestMessageType = 3;
		public const byte TestFailedType = 4;

		protected abstract byte PacketType { get; }

		protected abstract void WriteData(BinaryWriter writer);

		public byte[] Synthesize()
		{
			byte[] body;
			using (var buffer = new MemoryStream())
			{
				using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
				{
					writer.Write(PacketType);
					WriteData(writer);
				}
				body = buffer.ToArray();
			}

			using (var frame = new MemoryStream())
			{
				if (body.Length < 255)
					frame.WriteByte((byte)body.Length);
				else
				{
					frame.WriteByte(255);
					frame.Write(BitConverter.GetBytes(body.Length), 0, 4);
				}
				frame.Write(body, 0, body.Length);
				return frame.ToArray();
			}
		}

		/// <summary>
		/// Strings are sent as a 4-byte length (-1 for null) followed by their UTF-8 bytes.
		/// </summary>
		protected static void WriteString(BinaryWriter writer, string text)
		{
			if (text == null)
			{
				writer.Write(-1);
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}
	}
}
