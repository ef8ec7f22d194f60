using System.IO;

namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// A text message for the test output, with its severity.
	/// </summary>
	public class TestMessagePacket : TestPacket
	{
		public readonly TestMessageSeverity Severity;
		public readonly string Text;

		public TestMessagePacket(TestMessageSeverity severity, string text)
		{
			Severity = severity;
			Text = text;
		}

		protected override byte PacketType => TestMessageType;

		protected override void WriteData(BinaryWriter writer)
		{
			writer.Write((byte)Severity);
			WriteString(writer, Text);
		}
	}
}
