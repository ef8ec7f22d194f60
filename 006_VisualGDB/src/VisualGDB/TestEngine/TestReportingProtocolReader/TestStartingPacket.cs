using System.IO;

namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// Sent when a test starts; everything up to the next TestEndedPacket belongs to it.
	/// </summary>
	public class TestStartingPacket : TestPacket
	{
		public string TestName;

		protected override byte PacketType => TestStartingType;

		protected override void WriteData(BinaryWriter writer)
		{
			WriteString(writer, TestName);
		}
	}
}
