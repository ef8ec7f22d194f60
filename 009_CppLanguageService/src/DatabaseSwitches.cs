using System;

/// <summary>
/// On/off switches of a code database (CodeDatabaseOptions.SetSwitch).
/// </summary>
[Flags]
public enum DatabaseSwitches
{
	None = 0,
	/// <summary>Calls the engine could not verify are recorded too.</summary>
	bReportUnverifiedCalls = 1,
	/// <summary>Errors and warnings inside system headers are not shown.</summary>
	bHideMessagesInSystemHeaderFiles = 2,
	/// <summary>The sizes of variables and types are reported.</summary>
	bReportVariableSizes = 4,
	/// <summary>Parses do not report the compiler's own macros.</summary>
	bQuietParseMode = 8,
	/// <summary>Constant expressions are evaluated for the tooltips.</summary>
	bEvaluateConstantExpressions = 16,
}
