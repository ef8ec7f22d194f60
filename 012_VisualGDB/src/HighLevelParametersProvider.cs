using VisualGDB;

/// <summary>
/// A debug subsystem that starts a high-level session (a CMake script or a trace replay) instead
/// of a plain gdb session: from its debug settings it gives the parameters of that session.
/// </summary>
public interface HighLevelParametersProvider : IValueConverter2
{
	GDBSessionLaunchOptions.HighLevelSessionParameters GetParameters(object debugSettings);
}
