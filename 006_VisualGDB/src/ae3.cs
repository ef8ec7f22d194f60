/// <summary>
/// The gdb session for Apple's gdb on a Mac reached over the network: the session reads the
/// Apple-specific parts of the MI dialect from the settings' UseAppleExtensions flag, which is
/// always on here.
/// </summary>
public class ae3 : DebuggerSession
{
	public ae3(VisualGDBProjectHelpers.GDBSettings settings)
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
