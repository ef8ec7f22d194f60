using System;

/// <summary>
/// One named log channel. Every entry goes through LoggingRouter, which drops it while no sink
/// is set; the section helpers return null then, which a using statement accepts.
/// </summary>
public class Logger2
{
	public readonly string Name;

	/// <summary>Times operations even while no sink is set.</summary>
	public bool ForceTiming;

	public Logger2(string name)
	{
		Name = name;
	}

	public bool Enabled => LoggingRouter.IsEnabled;

	public override string ToString() => Name;

	public void Log(string message) => LoggingRouter.Log(this, message);

	public void Log(Exception exception, string message) => LoggingRouter.LogException(this, exception, message);

	public void WriteLine(string message) => Log(message);
	public void Write(string message) => Log(message);
	public void LogLine(string message) => Log(message);
	public void LogMessage(string message) => Log(message);
	public void LogDiagnosticLine(string message) => Log(message);
	public void Debug(string message) => Log(message);
	public void DebugTrace(string message) => Log(message);
	public void Trace(string message) => Log(message);
	public void TraceLine(string message) => Log(message);
	public void TraceInformation(string message) => Log(message);
	public void LogInformation(string message) => Log(message);
	public void LogInfo(string message) => Log(message);
	public void Info(string message) => Log(message);
	public void LogDebug(string message) => Log(message);
	public void Error(string message) => Log("Error: " + message);

	public void LogException(Exception exception, string message = null) => Log(exception, message);
	public void ReportException(Exception exception, string message) => Log(exception, message);
	public void ReportExceptionWithoutDialog(Exception exception, string message) => Log(exception, message);
	public void HandleException(Exception exception, string message) => Log(exception, message);
	public void ForwardException(Exception exception, string message) => Log(exception, message);
	public void WriteException(Exception exception, string message) => Log(exception, message);
	public void LogError(Exception exception, string message) => Log(exception, message);
	public void Error(Exception exception, string message) => Log(exception, message);
	public void Report(Exception exception, string message) => Log(exception, message);
	public void Warn(Exception exception, string message) => Log(exception, "Warning: " + message);
	public void LogWarning(Exception exception, string message) => Warn(exception, message);
	public void TraceError(Exception exception, string message) => Log(exception, message);
	public void WarnException(Exception exception, string message) => Warn(exception, message);
	public void Warning(Exception exception, string message) => Warn(exception, message);
	public void ReportAsWarning(Exception exception, string message) => Warn(exception, message);

	/// <summary>Logs the exception and throws it again when it is one the process cannot go on after.</summary>
	public void MaybeRethrow(Exception exception, string message)
	{
		Log(exception, message);
		if (exception is OutOfMemoryException || exception is StackOverflowException || exception is System.Threading.ThreadAbortException)
			throw exception;
	}

	/// <summary>A writer for a group of lines, or null while nothing listens.</summary>
	public LoggingRouter.DebugLog CreateDebugLog() => LoggingRouter.CreateWriter(this);
	public LoggingRouter.DebugLog TryLog() => CreateDebugLog();
	public LoggingRouter.DebugLog StartTask() => CreateDebugLog();
	public LoggingRouter.DebugLog StartAutonomousSection() => CreateDebugLog();

	/// <summary>
	/// Records a command line that is about to be run (command, arguments and working directory),
	/// so the log shows what was started; context, when given, names what runs it.
	/// </summary>
	public void FixCommandAction(ZalmeZa.Commands.CommandLineAction action, string context)
	{
		if (action == null)
			return;
		string line = action.Command + " " + action.Arguments;
		if (!string.IsNullOrEmpty(action.WorkingDirectory))
			line += " (in " + action.WorkingDirectory + ")";
		Log(string.IsNullOrEmpty(context) ? "Running " + line : context + ": running " + line);
	}

	/// <summary>Times an operation and logs it on dispose when it took at least the threshold; a negative threshold takes the router's default.</summary>
	public LoggingRouter.PerformanceTimer BeginOperation(string operation, int thresholdMsec)
		=> LoggingRouter.StartTimer(this, operation, thresholdMsec < 0 ? LoggingRouter.DefaultThreshold : thresholdMsec);
	public LoggingRouter.PerformanceTimer OpenGlobalOperation(string operation, int thresholdMsec) => BeginOperation(operation, thresholdMsec);
	public LoggingRouter.PerformanceTimer Indent(string operation, int thresholdMsec) => BeginOperation(operation, thresholdMsec);
	public LoggingRouter.PerformanceTimer NeedNotVerboseActivity(string operation, int thresholdMsec) => BeginOperation(operation, thresholdMsec);
}
