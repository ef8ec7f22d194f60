/*
 * Holds the two ways a program here opens a gdb session, each handing the new session to a
 * callback with null as the second argument. LaunchDebugProgram works from project launch options.
 * Its constructor derives a display name, and StartSession picks a CMake, trace or plain gdb
 * session from the high-level parameters. AttachDebugProgramBase asks its subclass for launch
 * options and starts a plain gdb session from them.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

internal partial class LaunchDebugProgram : GdbDebugProgram, ITestHostSession
{
    /// <summary>
    /// Kept for StartSession, which reloads the project settings from it.
    /// </summary>
    private GDBSessionLaunchOptions m_LaunchOptions;
    private string m_DisplayName;

    public LaunchDebugProgram(CustomDebugPort port, GDBSessionLaunchOptions options)
        : base(port)
    {
        this.m_LaunchOptions = options;

        // Any failure here leaves m_DisplayName null, so ProcessName returns null.
        try
        {
            VisualGDBProjectSettings2 settings = DebugSession.GetProjectSettings(options);

            var debuggingProgram = new ProjectContext4(settings, ServiceLocator.Current.GetStatusTracker(), null,
                                                               ProjectContext4.ConstructionFlags.None, DeploymentStage.None, options.ProjectInfo, null);


            string fullName = Path.GetFileName(debuggingProgram.ExecutablePath);
            // Path.GetFileName returns null only for a null path, shown as "(executable)".
            if (fullName == null)
                m_DisplayName = "(executable)";
            else
            {
                // Strips any directory part the platform's Path did not, e.g. "out\app" becomes
                // "app".
                int slashPos = fullName.LastIndexOfAny(new char[] { '/', '\\' });
                if (slashPos != -1)
                    m_DisplayName = fullName.Substring(slashPos + 1);
                else
                    m_DisplayName = fullName;
            }
        }
        catch { }
    }

    protected override string ProcessName
    {
        get
        {
            return m_DisplayName;
        }
    }

    public void StartSession(CompletionCallback callback)
    {
        VisualGDBProjectSettings2 settings = DebugSession.GetProjectSettings(m_LaunchOptions);
        // Parameters from the options win; otherwise the debug settings' extension supplies them,
        // if there is one.
        var parameters = m_LaunchOptions?.HighLevelParameters ?? ProjectSettingsLoader.FindExtension<HighLevelParametersProvider>(settings.Debug, true)?.GetParameters(settings.Debug);
        if (parameters != null)
        {
            DebugTarget targetInterface = new DebugTarget(settings, ServiceLocator.Current.GetStatusTracker(), m_LaunchOptions, null, false);

            // CMake parameters give a LaunchSession and trace parameters a TraceDebugSession. Any
            // other non-null kind throws, and null falls through to a plain gdb session.
            if (parameters is GDBSessionLaunchOptions.CMakeDebugParameters cmake)
            {
                callback.Invoke(new LaunchSession(targetInterface, cmake), null);
                return;
            }
            else if (parameters is GDBSessionLaunchOptions.TraceDebugParameters trace)
            {
                callback.Invoke(new TraceDebugSession(targetInterface, trace), null);
                return;
            }
            else
                throw new NotSupportedException("Unknown high-level session settings");
        }
        else
        {
            callback.Invoke(new GdbDebugSession(this.m_LaunchOptions, settings), null);
        }
    }
}

internal abstract partial class AttachDebugProgramBase : GdbDebugProgram, ITestHostSession
{
    protected AttachDebugProgramBase(CustomDebugPort port)
        : base(port)
    {
    }

    /// <summary>The options of the gdb session that attaches to the process; null when it cannot be attached.</summary>
    public abstract GdbLaunchOptions CreateLaunchOptions();

    public void StartSession(CompletionCallback callback)
    {
        var options = CreateLaunchOptions();
        // A null from CreateLaunchOptions throws rather than starting a session.
        if (options == null)
            throw new Exception("AttachableGDBProcess did not produce GDB session start options");

        // The project settings are derived from the subclass's options, not stored separately.
        callback.Invoke(new GdbDebugSession(options, DebugSession.GetProjectSettings(options)), null);
    }
}
