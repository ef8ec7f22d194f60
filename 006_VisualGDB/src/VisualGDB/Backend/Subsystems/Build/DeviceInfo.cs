namespace VisualGDB.Backend.Subsystems.Build
{
	/// <summary>
	/// The pending build state of an embedded project's make build (tool flags, toolchain,
	/// test framework), as the embedded build settings editor hands it out and gets it back.
	/// </summary>
	internal class DeviceInfo : MakeBuildState
	{
	}
}
