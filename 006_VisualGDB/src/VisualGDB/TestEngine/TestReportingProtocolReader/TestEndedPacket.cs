using System.IO;

namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// Sent when the current test has finished; a test with no TestFailedPacket before it passed.
	/// </summary>
	public class TestEndedPacket : TestPacket
	{
		protected override byte PacketType => TestEndedType;

		protected override void WriteData(BinaryWriter writer)
		{
		}
	}
}
