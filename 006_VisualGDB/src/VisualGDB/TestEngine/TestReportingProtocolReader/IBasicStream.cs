namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// The byte stream of test report packets that a test run produces. Read blocks until some
	/// bytes are available and returns 0 once the run has ended and every byte was read.
	/// </summary>
	public interface IBasicStream
	{
		int Read(byte[] buffer, int offset, int count);
	}
}
