namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// Severity of a text message in the test report stream.
	/// </summary>
	public enum TestMessageSeverity : byte
	{
		tmsInfo,
		tmsWarning,
		tmsError,
	}
}
