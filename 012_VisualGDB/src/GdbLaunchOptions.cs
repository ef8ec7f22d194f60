using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// Launch options of a session the engine prepares itself (attach and test host sessions): the
/// project settings are already made (CookedSettings) instead of being read from a settings file,
/// the attach callback (a, also reached as ConfigurationEditCallback) runs once the debugger is up,
/// and b keeps the run details a test host reported.
/// </summary>
public class GdbLaunchOptions : GDBSessionLaunchOptions
{
	public VisualGDBProjectSettings2 CookedSettings;
	public AttachCallback a;
	public TestRunDetails b;

	public GdbLaunchOptions(IDELevelProjectInfoForDebugging projectInfo)
	{
		ProjectInfo = projectInfo;
	}

	public AttachCallback ConfigurationEditCallback
	{
		get { return a; }
		set { a = value; }
	}
}
