/*
 * Holds two process-wide switches, verbose output and makefile backups, as static fields. The
 * setters can mirror them into environment variables that LoadFromEnvironment reads back.
 * RouteDiagnosticsToConsole can attach a listener that prints each log message to the console.
 */
using System;
using VisualGDB.Backend.Subsystems;

class DebugOutputFlags
{
    public static bool Verbose = false;
    public static bool IsVerbose { get { return Verbose; } }

    public static bool BackupMakefiles = true;
    public static bool IsBackupMakefiles { get { return BackupMakefiles; } }

    /// <summary>
    /// With updateEnvironment set, the value is also written as "1" or "0", so a later
    /// LoadFromEnvironment restores it.
    /// </summary>
    public static void SetVerbose(bool value, bool updateEnvironment = false)
    {
        Verbose = value;

        if (updateEnvironment)
            Environment.SetEnvironmentVariable(VerboseOutputVariable, value ? "1" : "0");
    }

    public static void SetBackupMakefiles(bool value, bool updateEnvironment = false)
    {
        BackupMakefiles = value;

        if (updateEnvironment)
            Environment.SetEnvironmentVariable(BackupMakefilesVariable, value ? "1" : "0");
    }

    private const string VerboseOutputVariable = "VISUALGDB_VERBOSE_OUTPUT";
    public const string DiagnosticOutputVariable = "VISUALGDB_SHOW_DIAGNOSTIC_OUTPUT";

    private const string BackupMakefilesVariable = "VISUALGDB_BACKUP_MAKEFILES";

    /// <summary>
    /// Defaults differ: verbose is on only when its variable is exactly "1", while backups stay on
    /// unless their variable is exactly "0". An unset or other value gives verbose off and backups
    /// on.
    /// </summary>
    public static void LoadFromEnvironment()
    {
        if (Environment.GetEnvironmentVariable(VerboseOutputVariable) == "1")
            Verbose = true;
        else
            Verbose = false;

        if (Environment.GetEnvironmentVariable(BackupMakefilesVariable) == "0")
            BackupMakefiles = false;
        else
            BackupMakefiles = true;
    }

    public static void RouteDiagnosticsToConsole(bool force = false)
    {
        if (force || Environment.GetEnvironmentVariable(DiagnosticOutputVariable) == "1")
        {
            Console.WriteLine("VisualKernel: routing diagnostic output to console");
            LoggingRouter.AddListener(new ConsoleLogListener());
        }
    }

    class ConsoleLogListener : ILogSink
    {
        public void HandleLogEntry(ErrorRecord entry)
        {
            Console.WriteLine(entry.Message);
        }
    }
}
