using System;

/// <summary>
/// Software tracing settings of an embedded debug configuration: whether instructions are
/// traced while debugging and whether tracing starts by itself.
/// </summary>
[Serializable]
public class EmbeddedSoftwareTracingSettings
{
	public bool TraceWhileDebugging;
	public bool AutoStart;

	/// <summary>
	/// The settings a debug session runs with: a copy, so later edits of the project settings do
	/// not change a running session. None of the fields holds macros, so nothing needs expanding.
	/// </summary>
	public EmbeddedSoftwareTracingSettings Expand(object commandTransformer)
	{
		return (EmbeddedSoftwareTracingSettings)MemberwiseClone();
	}
}
