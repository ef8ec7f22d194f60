using System;
using System.Globalization;
using System.Text.RegularExpressions;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// The gdb session controller of a project that debugs with gdb directly: it launches the gdb
/// server and gdb as the launch settings say (see GdbDebugSession2), starts the target when asked
/// and answers the debug session's questions about the running gdb. Local debugging uses it as it
/// is; remote debugging adds deployment, the program console and the target environment.
/// </summary>
internal class DebugSubsystemBase : GdbDebugSession2, ISessionController
{
    public DebugSubsystemBase(ProjectContext4 session, DirectDebugSubsystemSettingsBase settings, GDBSessionLaunchOptions launchOptions)
        : base(session, settings, launchOptions)
    {
    }

    /// <summary>
    /// The gdb session; null until ApplySettings has launched gdb.
    /// </summary>
    public DebuggerSession Current => CurrentDriver;

    /// <summary>
    /// True once gdb runs and its connection is up.
    /// </summary>
    public bool IsReady => CurrentDriver != null && CurrentDriver.IsTransportReady && !CurrentDriver.HasGdbExited;

    /// <summary>
    /// The project the session debugs, with the machine gdb runs on when that is not this one.
    /// </summary>
    public string Title
    {
        get
        {
            string name = CurrentSession?.ProjectName;
            var host = Target;
            if (host == null || host.IsLocal || host.RemoteSettings == null)
                return name;
            return name + " on " + ZalmeZa.Commands.RemoteHostSettings.GetUserFriendlyComputerName(host.RemoteSettings);
        }
    }

    /// <summary>
    /// Plain gdb sessions have no interrupt controller to keep interrupts off while stepping.
    /// </summary>
    public virtual BSPEngine.StepOverInterruptsContext StepContext => null;

    /// <summary>
    /// Copies the project's files to the target again (the deployment done when the session
    /// started), e.g. after a rebuild while the session goes on.
    /// </summary>
    public virtual void Refresh()
    {
        DeployProjectFiles();
    }

    /// <summary>
    /// Reads register number <paramref name="register"/> of the given thread (frame 0) from gdb.
    /// The result stays 0 when gdb does not run or cannot read the register.
    /// </summary>
    public void TryGetRange(int threadId, int register, out uint result)
    {
        ReadRegister(CurrentDriver, threadId, register, out result);
    }

    /// <summary>
    /// Reads a register of a thread (frame 0) through a gdb session; 0 when the session is
    /// missing, the target runs or gdb cannot read it. Registers wider than 32 bits keep their low
    /// half.
    /// </summary>
    internal static void ReadRegister(DebuggerSession gdb, int threadId, int register, out uint result)
    {
        result = 0;
        if (gdb == null || gdb.IsTargetRunning)
            return;
        var response = gdb.ExecuteCommand("-data-list-register-values --thread {0} --frame 0 x {1}", threadId, register);
        if (response == null || !response.Succeeded)
            return;
        var m = Regex.Match(response.RawOutput, "value=\"(0x[0-9a-fA-F]+|[0-9]+)\"");
        if (!m.Success)
            return;
        string text = m.Groups[1].Value;
        ulong value;
        bool parsed = text.StartsWith("0x")
            ? ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
            : ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        if (parsed)
            result = unchecked((uint)value);
    }
}
