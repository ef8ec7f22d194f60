/*
 * The channel fields are built once, during type initialization, and shared by the whole process;
 * the static helpers forward to three of them: Default, Diagnostics and ErrorLog.
 */
using System;

/// <summary>
/// The process-wide log channels. Each is a Logger2 whose entries go through LoggingRouter.
/// </summary>
public static class Logger
{
	/// <summary>
	/// The string passed becomes the channel's Name, which ToString also returns.
	/// </summary>
	public static readonly Logger2 Default = new Logger2("Default");
	public static readonly Logger2 Instance = new Logger2("Main");
	public static readonly Logger2 DefaultLog = new Logger2("Log");
	public static readonly Logger2 DefaultLogHandlers = new Logger2("Handlers");
	/// <summary>
	/// ReportError writes here, and with no args logs the format unformatted, so ReportError("a
	/// {b}") logs "Error: a {b}" without throwing.
	/// </summary>
	public static readonly Logger2 ErrorLog = new Logger2("Errors");
	public static readonly Logger2 ErrorLog2 = new Logger2("Errors2");
	/// <summary>
	/// Errors is a separate channel from ErrorLog; its name is "Errors3".
	/// </summary>
	public static readonly Logger2 Errors = new Logger2("Errors3");
	public static readonly Logger2 ExceptionLogger = new Logger2("Exceptions");
	public static readonly Logger2 Silent = new Logger2("Silent");
	public static readonly Logger2 Warning = new Logger2("Warnings");
	public static readonly Logger2 TraceLog = new Logger2("Trace");
	public static readonly Logger2 Verbose = new Logger2("Verbose");
	/// <summary>
	/// LogInternalEvent writes each event's ToString text here.
	/// </summary>
	public static readonly Logger2 Diagnostics = new Logger2("Diagnostics");
	public static readonly Logger2 BuildMessageLog = new Logger2("Build");
	public static readonly Logger2 FileOperations = new Logger2("FileOperations");
	public static readonly Logger2 ServiceContainer = new Logger2("Services");
	public static readonly Logger2 Log2 = new Logger2("Log2");
	public static readonly Logger2 Log3 = new Logger2("Log3");
	public static readonly Logger2 Logger2 = new Logger2("Logger2");
	public static readonly Logger2 Logger3 = new Logger2("Logger3");
	public static readonly Logger2 Logger4 = new Logger2("Logger4");
	public static readonly Logger2 Logger5 = new Logger2("Logger5");
	public static readonly Logger2 Logger6 = new Logger2("Logger6");
	public static readonly Logger2 Logger7 = new Logger2("Logger7");

	/// <summary>
	/// No message is given, so the Logger2 overload's null default is passed on.
	/// </summary>
	public static void LogException(Exception exception) => Default.LogException(exception);

	/// <summary>Logs a step of the sync engine on the diagnostics channel.</summary>
	public static void LogInternalEvent(InternalEvent evt) => Diagnostics.WriteLine(evt.ToString());

	/// <summary>Logs a formatted error message on the error channel.</summary>
	public static void ReportError(string format, params object[] args)
		=> ErrorLog.Error(args == null || args.Length == 0 ? format : string.Format(format, args));
}
