/*
 * Deploys a built macOS kernel extension to a target machine and starts a GDB session on a
 * separate GDB host that debugs the target through a KdpDebugSession. ApplySettings does all of
 * this and must run before Reset, Current, LoadKext, UnloadKext or RunLaunchCommand are useful: it
 * resolves both hosts, packs the extension on the GDB host, unpacks it under sudo on the target,
 * then creates the KDP session and starts GDB in MI mode. The deployed path kept in _KEXTPath is
 * reused to load and unload the extension with kextutil and kextunload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBExtensibility;
using MeldeTia.Tools;

class KextDebugSession : ISessionController, IDisposable
{
    KEXTDebugSubsystemSettings _Settings;
    ProjectContext4 _Host;
    IRemoteSession _Session;
    TargetController _Target;
    TargetController _GDBHost;
    KdpDebugSession _GDBStub;
    string _KEXTPath;

    public KextDebugSession(ProjectContext4 host, KEXTDebugSubsystemSettings settings, GDBSessionLaunchOptions options, IRemoteSession session)
    {
        _Settings = settings;
        _Host = host;
        _Session = session;
    }

    public BSPEngine.StepOverInterruptsContext StepContext { get { return null; } }
    public bool IsReady { get { return false; } }
    public event ChangeHandler SettingsChanged;

    public void ApplySettings(DebugCustomizationSettings customizations, bool needToReset)
    {
        // _Target is the active host that receives the extension; _GDBHost is the session's host,
        // where the built extension is packed and GDB runs.
        _Target = _Host.GetRemoteHost(_Session.ActiveHostSettings, false);
        _GDBHost = _Host.GetRemoteHost(_Session.HostSettings, false);

        IPAddress ip;
        string gdbHost;
        // The target's host name becomes a literal IP, using the first DNS address when it is not
        // one already; this string goes to the KDP session and the UDP interrupt handler. A DNS
        // socket failure is rethrown with the host name in the message.
        if (IPAddress.TryParse(_Target.RemoteSettings.HostName, out ip))
            gdbHost = ip.ToString();
        else try
        {
            gdbHost = Dns.GetHostEntry(_Target.RemoteSettings.HostName).AddressList[0].ToString();
        }
        catch (SocketException)
        {
            throw new Exception("Cannot resolve IP for " + _Session.ActiveHostSettings.HostName);
        }
        catch
        {
            throw;
        }

        var localKEXT = _Host.CommandTransformer.ResolveMacros("$(TargetPath).kext");
        // The target path is TargetKEXTLocation with macros resolved plus the local file name; a
        // location of ext and a local Demo.kext give ext/Demo.kext.
        var targetKEXTPath = _Host.CommandTransformer.ResolveMacros(_Settings.TargetKEXTLocation) + "/" + PathHelper.GetFileName(localKEXT);
        _KEXTPath = targetKEXTPath;

        var tempFile = HostHelpers.CreateTempFilePath();
        // Each deployment uploads to its own GUID-named archive under /tmp.
        var remotetarball = "/tmp/" + Guid.NewGuid().ToString() + ".tgz";
        string localTarball;

        // On failure the out value is placed in the exception message.
        if (!_GDBHost.TryExecuteScript(localKEXT, tempFile, "cjhf", out localTarball, new OutputLineHandler2(((ProjectInfo2)_Host).WriteLine)))
            throw new Exception("Cannot download built KEXT: " + localTarball);

        try
        {
            if (!_Target.TransferFiles(null, new[] { new LocalUploadFile(remotetarball, tempFile) }, null, null, null, null))
                throw new Exception("Cannot upload KEXT archive");

            if (!_Target.Succeeds("mkdir", "-p \"" + targetKEXTPath + "\"", null, null, null, -1, CommandFlags.None))
                throw new Exception("Cannot mkdir " + targetKEXTPath);

            // The archive is unpacked inside targetKEXTPath under sudo, then ownership and
            // permissions are set recursively on that directory; each failing command stops
            // deployment with an exception.
            if (!_Target.Succeeds("tar", "xf " + remotetarball, targetKEXTPath, null, null, -1, CommandFlags.UseSUDO))
                throw new Exception("Cannot unpack " + targetKEXTPath);
            if (!_Target.Succeeds("chown", "-R root:wheel \"" + targetKEXTPath + "\"", targetKEXTPath, null, null, -1, CommandFlags.UseSUDO))
                throw new Exception("Cannot unpack " + targetKEXTPath);
            if (!_Target.Succeeds("chmod", "-R 755 \"" + targetKEXTPath + "\"", targetKEXTPath, null, null, -1, CommandFlags.UseSUDO))
                throw new Exception("Cannot unpack " + targetKEXTPath);

        }
        finally
        {
            // Runs whether or not upload and unpacking succeeded; the result of the remote rm is
            // ignored.
            File.Delete(tempFile);
            _Target.Succeeds("rm", "\"" + remotetarball + "\"", null, null, null, -1, CommandFlags.None);
        }

        var stubHost = new KdpDebugSession(_Settings.KDPSettings, gdbHost, this, _Settings.AdditionalGDBSettings, new OutputLineHandler2(((ProjectInfo2)_Host).WriteLine), localKEXT);
        stubHost.TerminalCreated += OnTerminalCreated;

        // Subscribers receive the new stub before its stop handler and transport are set up.
        if (SettingsChanged != null)
            SettingsChanged(stubHost);

        // Stop requests go to a GDB server target stub when one is configured, otherwise to a UDP
        // interrupt aimed at the resolved target IP.
        if (_Settings.KDPSettings.GDBServerTarget != null)
            stubHost.ReplaceStopHandler(new GdbServerTargetStub());
        else
            stubHost.ReplaceStopHandler(new UdpInterruptCommand(gdbHost));

        // GDB starts on the GDB host with the machine interface and the configured architecture;
        // _GDBStub is assigned only after the transport is attached, so it stays null if any
        // earlier step throws.
        var connection = _GDBHost.StartSessionRaw(stubHost, _Settings.KDPSettings.GDBPath, string.Format("-interpreter mi -arch {0}", _Settings.KDPSettings.Architecture), null, null, CommandFlags.EnableTerminalEmulation | CommandFlags.DisableCharacterEchoing);
        stubHost.AttachTransport(connection, false);
        _GDBStub = stubHost;
    }

    public void Reset()
    {
        string err;
        // Needs _GDBStub from ApplySettings; a failed run becomes an exception carrying the stub's
        // error text.
        if (!_GDBStub.Run(out err))
            throw new Exception(err);
    }

    public DebuggerSession Current { get { return _GDBStub; } }

    public ITerminalSession PendingEvent { get { return null; } }

    public TargetController Target { get { return _GDBHost; } }

    public string Title { get { return null; } }

    public void Refresh()
    {
    }

    public void Dispose()
    {
    }

    internal void LoadKext(Action<string> callback)
    {
        // The command is echoed to the callback first, then runs under sudo on the target with
        // each output line forwarded; its exit result is not checked.
        callback("kextutil " + _KEXTPath);
        _Target.Succeeds("kextutil", _KEXTPath, null, null, (line, type) => callback(line), -1, CommandFlags.UseSUDO);
    }

    internal void UnloadKext(Action<string> callback)
    {
        callback("kextunload " + _KEXTPath);
        _Target.Succeeds("kextunload", _KEXTPath, null, null, (line, type) => callback(line), -1, CommandFlags.UseSUDO);
    }

    public IEnumerable<IHighLevelLanguageEngine> GetLanguageEngines()
    {
        return null;
    }

    /// <summary>
    /// Without debugging, the extension deployed by ApplySettings is only loaded on the target;
    /// the kextutil output goes to the log.
    /// </summary>
    public void RunLaunchCommand(GdbConsoleLog log)
    {
        // _KEXTPath is assigned in ApplySettings once the target path is computed, so null means
        // ApplySettings has not reached that point.
        if (_KEXTPath == null)
            throw new InvalidOperationException("The kernel extension has not been deployed to the target yet");
        LoadKext(line => log?.AddLine(_GDBStub, ToggleState.Off, TokenKind.String, line, null, DateTime.Now));
    }

    public void TryGetRange(int threadId, int register, out uint result)
    {
        DebugSubsystemBase.ReadRegister(_GDBStub, threadId, register, out result);
    }

    void OnTerminalCreated(ITerminalSession session)
    {
        _Host.Consoles.RegisterConsole(ConsoleManager.ConsoleType.Terminal, ConsoleManager.MessageSource.Debugger, session, null);
    }
}
