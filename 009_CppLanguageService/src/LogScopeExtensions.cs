using System;

/// <summary>
/// Shorter ways to write to an engine log scope: an informational line, a line for diagnosing
/// (written at the informational level, the lowest the log has) and an exception report.
/// </summary>
internal static class LogScopeExtensions
{
	public static void LogInfo(this EngineLogger.ILogScope scope, string message)
	{
		scope.Info2(message);
	}

	public static void Debug(this EngineLogger.ILogScope scope, string message)
	{
		scope.Info2(message);
	}

	public static void Report(this EngineLogger.ILogScope scope, Exception ex, string message)
	{
		scope.LogException(ex, message);
	}

	public static void f_2(this EngineLogger.ILogScope scope, Exception ex, string message)
	{
		scope.LogException(ex, message);
	}
}
