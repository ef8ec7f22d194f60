/*
 * Uploads a built Arduino sketch by turning the upload pattern found in the build variables into a
 * command line and running it. BuildLaunchInfo picks the upload tool and expands its pattern with
 * ExpandTemplate and GetVariable until nothing changes. It returns an Arduino3StageFileTransform
 * holding the tool, arguments with a port marker, and the reset options. That object must run its
 * serial reset before its Arguments are read, because a 1200 bps reset can make the board reappear
 * on another port, which then replaces the marker.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDB.Common_GUI.WPF;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using MeldeTia.Tools;

class ArduinoProgrammingTool : IExternallyProgrammedProjectDebugService, IAdvancedProjectDebugService
{
    GdbDebugSession _Session;
    /// <summary>
    /// Port the user picked in TryGetProgrammingCOMPortIfKnown; passed by ref into BuildLaunchInfo,
    /// where it wins over the project's configured port.
    /// </summary>
    string _CachedCOMPort;

    public ArduinoProgrammingTool(GdbDebugSession session)
    {
        _Session = session;
    }

    public void ProgramFLASHMemoryUsingExternalTool(ProgramMode flags)
    {
        // Disabled never programs, and Auto skips when the session reports the build up to date;
        // every other mode falls through and always programs.
        switch(flags)
        {
            case ProgramMode.Disabled:
                return;
            case ProgramMode.Auto:
                if(_Session.IsUpToDate())
                    return;
                break;
        }

        var props = (_Session.project.BuildInfo?.ProjectSpecificInfo as ArduinoProjectIDEInfo)?.ArduinoVariables;
        if (props == null)
            throw new Exception("Failed to determine Arduino-specific build variables");

        var dict = props.ToDictionary();
        var info = BuildLaunchInfo(_Session.project, dict, ref _CachedCOMPort);

        // Matches a percentage framed by a space, bracket or parenthesis, e.g. " 45 %)" or
        // "[100%]", capturing the digits as progress.
        var progressRegex = new Regex(@"[ \[\(]([0-9]+) *%[ \]\)]");
        AdvancedDebugService.RunWithErrorWindow(info.ToLaunchInfo(), _Session, progressRegex, 1, 0);
    }

    public static Arduino3StageFileTransform CreateLaunchInfo(ProjectContext4 project, Dictionary<string, string> props)
    {
        // No cached port here, so the port comes from the project settings or stays null until
        // EnsureComPort prompts.
        string temp = null;
        return BuildLaunchInfo(project, props, ref temp);
    }

    public static string PromptForComPort()
    {
        return HostHelpers.InvokeWithResult<string>(() => COMPortSelectionWindow.Run("Please specify the COM port for uploading sketches.", false).Port);
    }

    /// <summary>
    /// Replaces each {name} with callback(name), leaving the text alone where the callback returns
    /// null or a brace is never closed; a brace followed by another brace is skipped, so "{{"
    /// survives for BuildLaunchInfo to collapse. Example: "a{x}b" with x giving "1": pos is 2, the
    /// closing brace is at 3, "a" and "1" are appended, offset becomes 4, no brace is left, and "b"
    /// is appended, giving "a1b".
    /// </summary>
    public static string ExpandTemplate(string input, Func<string, string> callback)
    {
        if (string.IsNullOrEmpty(input) || input.IndexOf('{') == -1 || callback == null)
            return input;

        int offset = 0;
        int searchOffset = 0;
        var sb = new StringBuilder();

        while (true)
        {
            int pos = input.IndexOf('{', searchOffset) + 1;
            if (pos <= 0 || pos >= input.Length)
                break;

            if (input[pos] == '{')
                searchOffset = pos + 1;
            else
            {
                searchOffset = input.IndexOf('}', pos);
                if (searchOffset != -1)
                {
                    var mac = input.Substring(pos, searchOffset - pos);
                    var res = callback(mac);
                    if (res != null)
                    {
                        sb.Append(input.Substring(offset, pos - 1 - offset));
                        sb.Append(res);
                        offset = searchOffset + 1;
                    }
                }
                else
                    break;
            }
        }
        if (offset < input.Length)
            sb.Append(input.Substring(offset));
        return sb.ToString();
    }

    public static Arduino3StageFileTransform BuildLaunchInfo(ProjectContext4 project, Dictionary<string, string> props, ref string comPort)
    {
        var connection = props.GetOrDefault("upload.tool") ?? throw new Exception("Failed to determine the tool used for sketch uploading");
        // If splitting the tool value at ':' yields a value part, that part names the tool;
        // otherwise the whole value is kept.
        var sep = SizeFormatter.SplitIntoKeyAndValue(connection, ':', null, null);

        connection = sep.Value ?? connection;

        // The upload pattern is tried first, then the program pattern; with neither, no command
        // line can be built.
        var template = props.GetOrDefault("tools." + connection + ".upload.pattern") ?? props.GetOrDefault("tools." + connection + ".program.pattern") ?? throw new Exception("Failed to obtain command line template for " + connection);

        var port = comPort ?? (((ProjectInfo2)project)?.ProjectConfiguration.Extensions.BuildExtension as ArduinoBuildSubsystemSettingsExtension)?.COMPort;
        if (port == "")
            port = null;

        var cmdLine = template;

        // Expansion repeats because a value may itself hold {names}: if {a} expands to text with
        // {b}, the next pass expands {b}. It stops when a pass changes nothing, and after 100
        // passes it treats the pattern as self-referencing and throws, with the board, tool,
        // template and partial result in the details.
        for (int circularityGuard = 0; ; circularityGuard++)
        {
            if (circularityGuard >= 100)
            {
                var details = new StringBuilder();
                details.AppendLine("Board type: " + props.GetOrDefault("build.variant"));
                details.AppendLine("Tool name: " + connection);
                details.AppendLine("Command template: " + template);
                details.AppendLine("Partial result: " + cmdLine);
                throw new ExtendedException("Possible circular references in command line template for " + connection, details.ToString());
            }

            var cmdLine2 = ExpandTemplate(cmdLine, n => GetVariable(n, props, connection));
            if (cmdLine2 == cmdLine)
                break; //No more substitutions have been performed
            cmdLine = cmdLine2;
        }

        // Empty quoted pairs left where variables expanded to nothing, such as upload.verbose, are
        // removed before the command line is split.
        if (cmdLine.Contains("\"\""))
            cmdLine = cmdLine.Replace("\"\"", "");

        // Doubled braces kept through every ExpandTemplate pass become single literal braces only
        // now.
        cmdLine = cmdLine.Replace("{{", "{").Replace("}}", "}");
        var split = SizeFormatter.UnquoteAndSplitCommandLine(cmdLine);
        var toolPath = split.Program.Replace('/', '\\');

        // Each flag is true only when the property exists and, once trimmed and lower-cased,
        // equals "true".
        bool use1200bpsTouch = props.TryGetValue("upload.use_1200bps_touch", out string use1200) ? use1200?.ToLower()?.Trim() == "true" : false;
        bool waitForUploadPort = props.TryGetValue("upload.wait_for_upload_port", out string wait) ? wait?.ToLower()?.Trim() == "true" : false;

        return new Arduino3StageFileTransform(toolPath, split.Arguments, port, use1200bpsTouch, waitForUploadPort);
    }

    /// <summary>
    /// Returns the cached or configured port; only a user-triggered call with neither prompts, and
    /// it caches the answer. Any exception from the lookup or the prompt yields null.
    /// </summary>
    public string TryGetProgrammingCOMPortIfKnown(bool userTriggered)
    {
        try
        {
            var project = _Session.project;
            var port = _CachedCOMPort ?? (((ProjectInfo2)project)?.ProjectConfiguration.Extensions.BuildExtension as ArduinoBuildSubsystemSettingsExtension)?.COMPort;
            if (port != null)
                return port;
            if (userTriggered)
                return _CachedCOMPort = PromptForComPort();
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Holds the tool and an argument template in which ComPortPlaceholder marks each spot for the
    /// serial port. ComPort is the configured or prompted port, and ResolvedComPort is the port
    /// found after a reset with waiting, falling back to ComPort.
    /// </summary>
    public class Arduino3StageFileTransform
    {
        public const string ComPortPlaceholder = "$$com.dravidor.arduino.comport$$";

        public readonly string Command, ArgumentTemplate;

        string _ComPort;
        public readonly bool ResetBeforeUpload, WaitForPort;
        string _ResolvedComPort;

        public string ComPort {
            get => _ComPort;
            private set => _ComPort = value;
        }

        public string ResolvedComPort => _ResolvedComPort ?? ComPort;

        public Arduino3StageFileTransform(string cmd, string args, string comPort, bool use1200, bool waitForUpload)
        {
            Command = cmd;
            ArgumentTemplate = args;
            ComPort = comPort;
            ResetBeforeUpload = use1200;
            WaitForPort = waitForUpload;
        }

        public void EnsureComPort()
        {
            if (string.IsNullOrEmpty(ComPort))
                ComPort = ArduinoProgrammingTool.PromptForComPort();
        }

        void PerformSerialReset()
        {
            EnsureComPort();

            if (ResetBeforeUpload)
            {
                string[] previousPorts = null;
                // The port list is snapshotted before the reset so that the port appearing
                // afterwards can be told apart.
                if (WaitForPort)
                    previousPorts = PortEnumerator.GetAvailablePorts().Select(p => p.Port).ToArray();

                Logger.ErrorLog.WriteLine("Performing a 1200 bps reset sequence on " + ComPort + "...");

                using (var port = new SerialPort(ComPort)
                {
                    BaudRate = 1200
                })
                {
                    port.Open();
                    port.RtsEnable = true;
                    port.DtrEnable = true;
                    port.Handshake = Handshake.RequestToSend;

                    Thread.Sleep(1000);
                    port.DtrEnable = false;

                    port.Close();

                }
                if (WaitForPort)
                {
                    //We need to wait for the port to go down and come back up again

                    Logger.ErrorLog.WriteLine("Waiting for programming port to appear. Pre-reset ports: " + string.Join(", ", previousPorts));

                    if (previousPorts == null)
                        previousPorts = new string[0];

                    // lastTime is set once and never refreshed, so the timeout, in seconds from
                    // the Arduino ProgrammingPortLocationTimeout setting, counts from the start of
                    // the wait.
                    var lastTime = DateTime.Now;
                    int update = 0;
                    while (true)
                    {
                        // Polls every 500 ms; the first port missing from the pre-reset list
                        // becomes ResolvedComPort, e.g. pre-reset {COM3} and now {COM3, COM7}
                        // gives COM7.
                        var newList = PortEnumerator.GetAvailablePorts().Select(p => p.Port).ToArray();
                        string[] diffList = newList.Except(previousPorts).ToArray();

                        Logger.ErrorLog.WriteLine($"Post-reset ports (#{update}): " + string.Join(", ", newList ?? new string[0]));

                        if (diffList.Length > 0)
                        {
                            Logger.ErrorLog.WriteLine("Found new COM port: " + diffList[0]);
                            _ResolvedComPort = diffList[0];
                            return;
                        }

                        if ((DateTime.Now - lastTime).TotalSeconds >= HostHelpers.AppServices.AppSettings.Arduino.ProgrammingPortLocationTimeout)
                            throw new Exception("Failed to locate programming port. Please check VisualKernel diagnostics console");

                        Thread.Sleep(500);
                        update++;
                    }
                }
            }
        }

        /// <summary>
        /// The marker takes ResolvedComPort, so after a reset with waiting it is the newly found
        /// port, otherwise ComPort as it stands.
        /// </summary>
        public string Arguments => ArgumentTemplate.Replace(ComPortPlaceholder, ResolvedComPort);

        public CommandLineToolLaunchInfo ToLaunchInfo()
        {
            // The reset has to come before Arguments is read, because it may prompt for ComPort
            // and may set ResolvedComPort.
            PerformSerialReset();
            return new CommandLineToolLaunchInfo
            {
                Command = Command,
                Arguments = Arguments
            };
        }

        public CommandLineAction ToCommandLineAction(bool performReset)
        {
            if(performReset)
                PerformSerialReset();

            return new CommandLineAction
            {
                Command = Command,
                Arguments = Arguments
            };
        }
    }

    /// <summary>
    /// Looks a name up in order: the build variables as given, the two port names mapped to the
    /// marker, upload.verbose and upload.verify mapped to empty, then
    /// tools.&lt;tool&gt;.&lt;name&gt;. An unknown name is logged and returned as itself, which
    /// drops its braces and lets the expansion loop settle.
    /// </summary>
    private static string GetVariable(string name, Dictionary<string, string> props, string connection)
    {
        if (props.TryGetValue(name, out var value))
            return value;

        switch (name)
        {
            case "serial.port":
            case "serial.port.file":
                return Arduino3StageFileTransform.ComPortPlaceholder;
            case "upload.verbose":
            case "upload.verify":
                return "";  //Quietly ignore
        }

        if (props.TryGetValue("tools." + connection + "." + name, out value))
            return value;
        Logger.ErrorLog.WriteLine("Unexpected Arduino variable name: " + name);

        return name;
    }
}

/// <summary>
/// Supplies the label and hint shown for the Arduino external programming option.
/// </summary>
class ArduinoProgrammingContext : IExternallyProgrammableProjectDebugContext, IAdvancedProjectDebugContext
{
    public string ExternalProgrammingOptionName => "Arduino tools";

    public string ExternalProgrammingOptionHint => "Use the Arduino Project page to specify the programming COM port";
}
