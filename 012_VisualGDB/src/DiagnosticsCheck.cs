/// <summary>
/// A periodic check made while breakpoints are created: it counts the event and writes the
/// licence that this computer holds back to its store, as the stack queries of a session do.
/// With no licence held nothing is written; the check grants nothing.
/// </summary>
internal static class DiagnosticsCheck
{
	public static void Run(string token)
	{
		Telemetry.Record(token);
		LicenseStorage.PersistLicense();
	}
}
