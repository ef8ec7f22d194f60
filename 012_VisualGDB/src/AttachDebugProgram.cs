/*
 * Represents a local process, picked from a process list, that the IDE attaches gdb to. The
 * constructor keeps the list entry, the port and the Ctrl+Break choice. The property getters
 * report the entry's path, bitness, user id, root need, debugger name and title.
 * CreateLaunchOptions builds settings for a session that starts gdb without running a target. Its
 * callback then attaches gdb to the entry's pid. AttachDebugProgramBase.StartSession calls it and
 * opens a GdbDebugSession with the result.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;

internal class AttachDebugProgram : AttachDebugProgramBase
{
    /// <summary>
    /// The whole process-list entry is kept, not just a pid: title, bitness, user id, root flag and
    /// debugger name are all read from it.
    /// </summary>
    private ProcessList.Entry m_PID;
    private LocalGdbPort m_Port;
    private bool m_GenerateCtrlBreak;
    private string m_ExecutablePath;

    public AttachDebugProgram(LocalGdbPort port, ProcessList.Entry process, bool generateCtrlBreak) : base(port)
    {
        m_PID = process;
        m_Port = port;
        m_GenerateCtrlBreak = generateCtrlBreak;
        // The path is cached once here for ProcessName, while processInfo and CreateLaunchOptions
        // call GetExecutablePath again.
        m_ExecutablePath = process.GetExecutablePath();
        processInfo = new ProgramInfo(process.GetExecutablePath(), process.GetPid());
    }

    protected override string ProcessName
    {
        get { return this.m_ExecutablePath; }
    }
    public override string UserName
    {
        get {
            // The bitness is reported in place of a user name: a 64-bit entry yields "x64", any
            // other "x86".
            return m_PID.Is64Bit ? "x64" : "x86";
        }
    }
    public override int SessionId
    {
        get
        {
            // SessionId is filled with the user id of the process's owner, not a terminal session
            // number.
            return m_PID.GetUserId();
        }
    }
    protected override bool UsesSudo
    {
        get { return m_PID.RequiresRoot; }
    }
    public override string EngineName { get { return this.m_PID.DebuggerName; } }
    public override int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
    {
        // Only the title name kind is answered from the entry; every other kind goes to the base
        // class.
        if (gnType == enum_GETNAME_TYPE.GN_TITLE)
        {
            pbstrName = this.m_PID.Title;
            return VSConstants.S_OK;
        }
        return base.GetName(gnType, out pbstrName);
    }

    public override GdbLaunchOptions CreateLaunchOptions()
    {
        // NoAutoStart lets gdb start without running anything, so the configuration callback below
        // can attach to the existing pid instead.
        VisualGDBProjectSettings2 settings = new VisualGDBProjectSettings2()
        {
            Project = new WindowsProjectSubsystemSettings()
            {
                CustomSourceDirectories = m_Port.SourceMapping
            },

            Build = new DummyBuildSubsystemSettings()
            {
                AbsoluteTargetPath = this.m_PID.GetExecutablePath()
            },

            Debug = new LocalDebugSubsystemSettings()
            {
                LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(m_Port.CommandAction, SessionStartMode.NoAutoStart),
                GenerateCtrlBreakInsteadOfCtrlC = m_GenerateCtrlBreak
            }
        };

        // Set after the initializer, on the AdditionalGDBSettings object that the new debug
        // settings hold, so this session has no step-into-new-instance entry.
        settings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;

        GdbLaunchOptions options = new GdbLaunchOptions(null)
        {
            CookedSettings = settings,

            ConfigurationEditCallback = (x =>
            {
                // The callback's argument is cast through object to ProcessAttacher, and that cast
                // throws if it is another type. AttachToPid returns false on failure and may
                // supply gdb's error text.
                if (!((ProcessAttacher)(object)x).AttachToPid(m_PID.GetPid(), out string error, false))
                {
                    // A failed attach is only shown to the user and is not returned. The message
                    // quotes gdb only when its error text is non-empty.
                    if (!string.IsNullOrEmpty(error))
                        ErrorReporter2.ShowError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.", error);
                    else
                        ErrorReporter2.ShowError("Cannot attach to the process. Please ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.");
                }
            })
        };

        return options;
    }
}
