using System;
using VisualGDB;

/// <summary>
/// A running debug session as the IDE side sees it: its state object (GetState), and the project
/// settings a launch uses (GetProjectSettings, also reached as n). l2 is the exception a session
/// throws when its start was cancelled; callers let it through instead of reporting it.
/// </summary>
public abstract class NavigationOptions
{
	public abstract object GetState();

	/// <summary>
	/// The project settings of a launch: those the engine made itself for attach and test host
	/// sessions, otherwise the ones the launch options name (see DebugSession.Create).
	/// </summary>
	public static VisualGDBProjectSettings2 GetProjectSettings(GDBSessionLaunchOptions options)
	{
		if (options is GdbLaunchOptions prepared && prepared.CookedSettings != null)
			return prepared.CookedSettings;
		return DebugSession.Create(options);
	}

	public static VisualGDBProjectSettings2 n(GDBSessionLaunchOptions options)
	{
		return GetProjectSettings(options);
	}

	public class l2 : OperationCanceledException
	{
		public l2()
			: base("The debug session start was cancelled")
		{
		}

		public l2(string message)
			: base(message)
		{
		}
	}
}
