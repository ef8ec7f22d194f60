/// <summary>
/// The gdb session for Apple's gdb on a Mac reached over the network: the session reads the
/// Apple-specific parts of the MI dialect from the settings' UseAppleExtensions flag, which is
/// always on here.
/// </summary>
public class AppleGdbSession : DebuggerSession
{
	public AppleGdbSession(VisualGDBProjectHelpers.GDBSettings settings)
		: base(WithAppleExtensions(settings), VisualGDB.Backend.RegularExpressionCollection.BuildGDBSessionProfile())
	{
	}

	static VisualGDBProjectHelpers.GDBSettings WithAppleExtensions(VisualGDBProjectHelpers.GDBSettings settings)
	{
		settings = settings ?? new VisualGDBProjectHelpers.GDBSettings();
		settings.UseAppleExtensions = true;
		return settings;
	}
}
