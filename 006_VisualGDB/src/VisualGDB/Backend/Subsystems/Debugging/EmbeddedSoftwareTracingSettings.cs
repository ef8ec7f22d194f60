namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Software tracing settings of an embedded debug session: whether tracing runs while
	/// debugging and whether it starts by itself.
	/// </summary>
	public class EmbeddedSoftwareTracingSettings
	{
		public bool TraceWhileDebugging;
		public bool AutoStart;
	}
}
