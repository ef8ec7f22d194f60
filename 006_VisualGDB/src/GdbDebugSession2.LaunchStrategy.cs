/*
 * Decides how a gdb debug session is launched and builds the command lines for it. Create maps
 * launch parameters to a concrete strategy, first rewriting any dump-file request into custom
 * parameters. A strategy builds the gdb command (CreateCommandLine plus SetArguments), an optional
 * gdbserver command and server settings. Against a running DebuggerSession, a strategy also
 * selects the remote target and starts the program by run, continue or attach. ResolveAttachPid
 * stores the target PID in the shared attachedPid field for subclasses. In the remote case,
 * NewInstanceStrategy pairs a target-select in ApplyStartupCommands with a continue in
 * ConfigureSession.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using VisualGDB.Wizard.Toolchains;
using MeldeTia.Tools;

partial class GdbDebugSession2
{
    public abstract partial class LaunchStrategy
    {
        /// <summary>
        /// Project context given at construction; IsLldbCommand and the subclasses read it even
        /// where a method also receives a context argument.
        /// </summary>
        protected readonly ProjectContext4 Context;
        /// <summary>
        /// Set only by ResolveAttachPid, and left untouched for parameter types other than Attach
        /// and Custom.
        /// </summary>
        protected int attachedPid;
        /// <summary>
        /// ResolveAttachPid reads this to choose whether the process search runs on execHost or on
        /// host.
        /// </summary>
        public abstract bool UsesRemoteHost { get; }
        /// <summary>
        /// May return null when no gdbserver is needed, as NewInstanceStrategy does.
        /// </summary>
        public abstract CommandLineAction BuildServerCommand(LaunchContext a);
        public abstract void ConfigureSession(ProjectContext4 context, DebuggerSession gdb, TargetController host, Analyzer handler);
        /// <summary>
        /// May return null; TryCreateCustomParameters then substitutes default settings.
        /// </summary>
        public abstract VisualGDBProjectHelpers.CommonGDBServerSettings GetServerSettings();
        public abstract CommandLineAction BuildGdbCommand(ProjectContext4 context);
        public abstract void ApplyStartupCommands(ProjectContext4 context, DebuggerSession gdb, LaunchResult settings, VisualGDBProjectHelpers.GDBStartup startup, Analyzer handler);

        protected LaunchStrategy(ProjectContext4 context)
        {
            Context = context;
        }

        /// <summary>
        /// For Attach parameters, the PID is looked up on the remote host when the strategy uses
        /// one, and otherwise on the local host. Custom parameters take AttachPID directly. In
        /// either attach case, a PID of 0 falls back to $(AttachPID) if that variable parses as an
        /// integer.
        /// </summary>
        public void ResolveAttachPid(VisualGDBProjectHelpers.GDBLaunchParameters launchParameters, ProjectContext4 context, TargetController host, TargetController execHost)
        {
            // True whenever the PID is meant for attaching: always for Attach parameters, and for
            // Custom only in AttachToPID mode.
            bool portBased = false;
            if (launchParameters is VisualGDBProjectHelpers.GDBLaunchParametersAttach)
            {
                // FindProcessId may show a process picker, and its OperationCanceledException
                // passes straight out of this method.
                attachedPid = FindProcessId(context, launchParameters as VisualGDBProjectHelpers.GDBLaunchParametersAttach, UsesRemoteHost ? execHost : host);
                portBased = true;
            }
            else if (launchParameters is VisualGDBProjectHelpers.GDBLaunchParametersCustom)
            {
                VisualGDBProjectHelpers.GDBLaunchParametersCustom custom = launchParameters as VisualGDBProjectHelpers.GDBLaunchParametersCustom;
                // AttachPID is copied even when the mode is not AttachToPID, but the macro
                // fallback below then does not run.
                attachedPid = custom.AttachPID;
                portBased = custom.SessionStartMode == VisualGDBProjectHelpers.SessionStartMode.AttachToPID;
            }

            if (portBased && attachedPid == 0)
            {
                // For example, "$(AttachPID)" resolving to "1234" gives PID 1234; any text that
                // does not parse leaves the PID at 0.
                string newPortString = context.CommandTransformer.ResolveMacros("$(AttachPID)");
                if(newPortString != null && int.TryParse(newPortString, out int newPort))
                {
                    attachedPid = newPort;
                    context.WriteLine("Full custom configuration: $(AttachPID) provided. Will attach to PID " + newPort, OutputLineType.Info);
                }
            }
        }

        /// <summary>
        /// A dump file turns any launch type into a custom gdb command line with "-c &lt;dump&gt;
        /// &lt;exe&gt;" and no auto-start. The exe is $(TargetPath) when the parameters name no
        /// main program.
        /// </summary>
        public static LaunchStrategy Create(VisualGDBProjectHelpers.GDBLaunchParameters parameters, ProjectContext4 context, bool updateActiveExecutable, string genericDumpFile)
        {
            if (parameters == null)
                throw new NullReferenceException("GDBLaunchParameters cannot be null");
            // The dump path and the exe are each wrapped in quotes. For example, dump core.1 with
            // no main program gives --interpreter mi -c "core.1" "$(TargetPath)".
            if(genericDumpFile != null)
            {
                string execFile = (parameters as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXE)?.DebuggedProgram ?? "$(TargetPath)";
                var action = new CommandLineAction
                {
                    Command = parameters.GDBExe,
                    Arguments = "--interpreter mi -c \"" + genericDumpFile + "\" \"" + execFile + "\"",
                    Environment = parameters.GDBEnvironment
                };
                // The rewritten parameters are then dispatched by the type checks below like any
                // other custom parameters.
                parameters = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(action, VisualGDBProjectHelpers.SessionStartMode.NoAutoStart);
            }
            // The first matching type wins, and any other parameter type throws.
            if (parameters is VisualGDBProjectHelpers.GDBLaunchParametersNewInstance)
                return new NewInstanceStrategy(parameters as VisualGDBProjectHelpers.GDBLaunchParametersNewInstance, context, updateActiveExecutable);
            else if (parameters is VisualGDBProjectHelpers.GDBLaunchParametersAttach)
                return new AttachStrategy(parameters as VisualGDBProjectHelpers.GDBLaunchParametersAttach, context, updateActiveExecutable);
            else if (parameters is VisualGDBProjectHelpers.GDBLaunchParametersGDBStub)
                return new GdbStubStrategy(parameters as VisualGDBProjectHelpers.GDBLaunchParametersGDBStub, context, updateActiveExecutable);
            else if (parameters is VisualGDBProjectHelpers.GDBLaunchParametersCustom)
                return new CustomStrategy(parameters as VisualGDBProjectHelpers.GDBLaunchParametersCustom, context, updateActiveExecutable);
            else if (parameters is VisualGDBProjectHelpers.GDBLaunchParametersPython)
                return new PythonStrategy(parameters as VisualGDBProjectHelpers.GDBLaunchParametersPython, context, updateActiveExecutable);
            else
                throw new Exception("Unsupported GDBLaunchParameters type: " + parameters.GetType().ToString());
        }

        public static string GetHostName(string connectionString)
        {
            // Everything before the first ':' is the host. For example, "host:2345" gives "host",
            // and a string with no ':' is returned whole.
            int i = connectionString.IndexOf(':');
            if (i != -1)
            {
                return connectionString.Substring(0, i);
            }
            else
            {
                return connectionString;
            }
        }

        /// <summary>
        /// Builds gdb's CommandLineAction with the default remote host, then applies the embedded
        /// override and the toolchain fallback.
        /// </summary>
        protected CommandLineAction CreateCommandLine(ProjectContext4 context, VisualGDBProjectHelpers.GDBLaunchParameters parameters, string workingDirectory)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters");
            if (context == null)
                throw new ArgumentNullException("context");
            CommandLineAction action =
                new CommandLineAction { Command = parameters.GDBExe, WorkingDirectory = workingDirectory, Environment = parameters.GDBEnvironment, RemoteHost = context.DefaultRemoteHost };

            // RemoteHostOverride is applied only for embedded projects. Other projects always use
            // the default host.
            if (context.IsEmbeddedProject && parameters.RemoteHostOverride != null)
                action.RemoteHost = parameters.RemoteHostOverride;

            // An empty GDBExe falls back to the toolchain's GDB path, converted by the toolchain
            // for execution. With neither available, this throws.
            if (string.IsNullOrEmpty(action.Command))
            {
                ToolchainDefinition define = context.GetToolchainDefinition();
                if (define == null || string.IsNullOrEmpty(define.GDB))
                    throw new Exception("Cannot detect GDB provided by the current toolchain. Please specify GDB manually in VisualKernel Project Properties.");
                action.Command = define.ConvertPathForExecution(define.GDB);
            }
            return action;
        }

        /// <summary>
        /// A null action, or any failure while resolving the command, counts as not lldb, so
        /// callers use gdb's argument syntax. For example, C:\tools\lldb-mi.exe becomes
        /// C:/tools/lldb-mi.exe with file name lldb-mi, which matches.
        /// </summary>
        protected bool IsLldbCommand(CommandLineAction action)
        {
            if (action == null)
                return false;
            try
            {
                string str = Context.CommandTransformer.ResolveMacros(action.Command).Replace('\\', '/');
                // The command is expanded and backslashes become slashes before the file name is
                // checked, so a Windows path to lldb-mi is still recognized.
                return PathHelper.GetFileNameWithoutExtension(str).StartsWith("lldb-mi", StringComparison.InvariantCultureIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        protected void SetArguments(ProjectContext4 controller, CommandLineAction action, string executable, string arguments)
        {
            // lldb-mi gets no prefix, so its arguments start with the quoted executable.
            string include = "--interpreter mi --args ";
            if (IsLldbCommand(action))
                include = "";
            // When there is a secondary host, arguments are not passed to gdb at all. In that case
            // the gdbserver command carries the program's arguments.
            if (string.IsNullOrEmpty(arguments) || controller.HasValidSecondaryHost)
            {
                // For example, executable $(TargetPath) gives --interpreter mi --args
                // "$(TargetPath)".
                action.Arguments = include + string.Format("\"{0}\"", executable);
            }
            else
            {
                // When the action's remote host expands to a valid host, the arguments are
                // appended unchanged.
                bool remoteGDBSession = ZalmeZa.Commands.RemoteHostSettings.IsValid(controller.CommandTransformer.ExpandVariables(action.RemoteHost));
                if(!remoteGDBSession && controller != null)
                {
                    // Only Advanced escaping mode re-escapes the arguments. In any other mode they
                    // are appended as given.
                    if(controller.Toolchain2?.ComputedToolchain?.ArgumentEscapingMode == BSPEngine.ArgumentEscapingMode.Advanced)
                    {
                        var config = controller.CommandTransformer.ResolveMacros(arguments);
                        var args = SizeFormatter.SplitCommandLine(config);
                        // Under advanced escaping, each argument that contains a space is quoted
                        // first. Then its backslashes and quotes are escaped, and the whole thing
                        // is quoted again for gdb's --args. For example, a b becomes "\"a b\"".
                        for(int i = 0; i < args.Length; i++)
                        {
                            string s = args[i];
                            if(s.Contains(" ") && !s.StartsWith("\""))
                                s = "\"" + s + "\"";
                            s = s.Replace("\\", "\\\\").Replace("\"", "\\\"");
                            if (s.Contains(" "))
                                s = "\"" + s + "\"";
                            args[i] = s;
                        }
                        arguments = string.Join(" ", args.ToArray());
                    }
                }
                // The executable is always quoted, and the arguments follow it after one space.
                action.Arguments = include + string.Format("\"{0}\" {1}", executable, arguments);
            }
        }

        protected void SelectRemoteTarget(DebuggerSession gdb, ProjectContext4 context, int port, bool forceHost = false)
        {
            string src = "";
            ZalmeZa.Commands.RemoteHostSettings host = context.EffectiveHostSettings;
            // The host name is left out unless the effective host is valid and differs from the
            // default, or forceHost is set. An empty host yields "-target-select remote :port".
            bool ishost = (ZalmeZa.Commands.RemoteHostSettings.IsValid(host) && !host.Equals(context.DefaultRemoteHost)) || forceHost;
            if (ishost)
                src = host.HostName;
            // HostName may carry its own ':port'. GetHostName strips it, so only the gdbserver
            // port passed here is used.
            gdb.ExecuteCommand("-target-select remote {0}:{1}", new object[] { GetHostName(src), port });
        }

        /// <summary>
        /// AttachByPID returns the configured PID without listing any processes.
        /// </summary>
        private int FindProcessId(ProjectContext4 context, VisualGDBProjectHelpers.GDBLaunchParametersAttach gdbAttachParameters, TargetController host)
        {
            if (gdbAttachParameters.AttachMode == VisualGDBProjectHelpers.AutoAttachMode.AttachByPID)
                return gdbAttachParameters.AutoAttachPID;

            ProcessSource builtProcessList;
            // A null or local host lists local processes; any other host lists them remotely
            // through that host.
            if (host == null || host.IsLocal)
                builtProcessList = new LocalProcessSource();
            else
                builtProcessList = new RemoteProcessSource(host);
            // A full-path match is tried first, then a match on the file name alone. Both ignore
            // case. If neither matches, or the mode is something else, the user picks the process,
            // and cancelling throws OperationCanceledException.
            if (gdbAttachParameters.AttachMode == VisualGDBProjectHelpers.AutoAttachMode.AttachByName)
            {
                string str = gdbAttachParameters.AutoAttachExecutable;
                if (context.CommandTransformer != null)
                    str = context.CommandTransformer.ResolveMacros(gdbAttachParameters.AutoAttachExecutable);
                // The list is read once so both matching passes work on the same snapshot.
                List<ProcessInfo> entryList = new List<ProcessInfo>();
                entryList.AddRange(builtProcessList.a_2());
                foreach (ProcessInfo entry in entryList)
                {
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(entry.Path, str) == 0)
                        return entry.ProcessId;
                }
                // For example, /usr/bin/app is reduced to app for the second pass.
                str = Path.GetFileName(str);
                foreach (ProcessInfo entry2 in entryList)
                {
                    // An entry whose path cannot be parsed is skipped rather than ending the
                    // search.
                    try
                    {
                        if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(entry2.Path), str) == 0)
                            return entry2.ProcessId;
                    }
                    catch
                    {
                    }
                }
            }
            // The picker gets the process source itself, not the snapshot taken above.
            ProcessPickerForm selector = new ProcessPickerForm(builtProcessList);
            if ((selector.ShowModal() != System.Windows.Forms.DialogResult.OK) || (selector.SelectedProcess == null))
            {
                throw new OperationCanceledException();
            }

            return selector.SelectedProcess.ProcessId;
        }

        /// <summary>
        /// pid and restartTarget are only used in AttachToPID mode.
        /// </summary>
        protected void StartSession(DebuggerSession gdb, VisualGDBProjectHelpers.SessionStartMode settings, int pid = 0, bool restartTarget = false)
        {
            switch (settings)
            {
                case VisualGDBProjectHelpers.SessionStartMode.UsingRun:
                    if (!gdb.Run(out string f))
                        throw new Exception(f);
                    break;
                case VisualGDBProjectHelpers.SessionStartMode.UsingContinue:
                    if (!gdb.ResumeContinue(out string f1))
                        throw new Exception(f1);
                    break;
                // NoAutoStart returns straight after x8. The other modes throw the error text from
                // gdb when their call fails.
                case VisualGDBProjectHelpers.SessionStartMode.NoAutoStart:
                    {
                        gdb.ReportForcedStop(null);
                        return;
                    }
                case VisualGDBProjectHelpers.SessionStartMode.AttachToPID:
                    if (!gdb.Attach(pid, out string f3, restartTarget))
                        throw new Exception(f3);
                    break;
                default:
                    // Any mode not handled above throws ArgumentException.
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// This returns null if building any of the commands throws. A missing server settings
        /// object is replaced with defaults.
        /// </summary>
        public virtual VisualGDBProjectHelpers.GDBLaunchParametersCustom TryCreateCustomParameters(ProjectContext3 a)
        {
            try
            {
                // The start mode is always UsingRun here, whatever the strategy would do in
                // ConfigureSession.
                VisualGDBProjectHelpers.GDBLaunchParametersCustom parameters = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(BuildGdbCommand(a), VisualGDBProjectHelpers.SessionStartMode.UsingRun);
                // The LaunchContext has a null handler and a null Connection, so
                // NewInstanceStrategy either returns null or builds the plain gdbserver command.
                parameters.GDBServerCommand = BuildServerCommand(new LaunchContext(a, null));
                parameters.GDBServerSettings = GetServerSettings();
                if (parameters.GDBServerSettings == null)
                    parameters.GDBServerSettings = new VisualGDBProjectHelpers.CommonGDBServerSettings();
                return parameters;
            }
            catch { return null; }
        }

        /// <summary>
        /// Host and Handler are fixed at construction, while Connection can be assigned later.
        /// NewInstanceStrategy passes Connection to escaping-mode detection.
        /// </summary>
        public class LaunchContext
        {
            public readonly ZalmeZa.Commands.RemoteHostSettings Host;
            public readonly Analyzer Handler;
            public TargetController Connection;

            public LaunchContext(ProjectContext4 controller, Analyzer handler)
            {
                Host = controller.EffectiveHostSettings;
                Handler = handler;
            }

            /// <summary>
            /// Handler and Connection stay null with this constructor.
            /// </summary>
            public LaunchContext(ZalmeZa.Commands.RemoteHostSettings host)
            {
                Host = host;
            }
        }

        /// <summary>
        /// Runs the program as a new process: under gdb directly for local runs, or under gdbserver
        /// when there is a secondary host or remote execution.
        /// </summary>
        private class NewInstanceStrategy : LaunchStrategy
        {
            VisualGDBProjectHelpers.GDBLaunchParametersNewInstance m_Settings;
            public NewInstanceStrategy(VisualGDBProjectHelpers.GDBLaunchParametersNewInstance settings, ProjectContext4 context, bool updateActiveExecutable) : base(context)
            {
                m_Settings = settings;
            }

            /// <summary>
            /// Execution counts as remote only for embedded projects whose override host differs
            /// from the backend host.
            /// </summary>
            private bool IsRemoteExecution => Context.IsEmbeddedProject && m_Settings.RemoteHostOverride != null && !m_Settings.RemoteHostOverride.Equals(Context.BackendHostSettings);

            /// <summary>
            /// Returns null when no gdbserver is needed and no handler is set. For example, with
            /// remote execution, no secondary host, port 2345 and no arguments, this gives command
            /// gdbserver with arguments :2345 "$(TargetPath)" and working directory $(TargetDir).
            /// </summary>
            public override CommandLineAction BuildServerCommand(LaunchContext a)
            {
                bool createGDBServer = Context.HasValidSecondaryHost;
                string sourceExe = "$(DeployDir)";
                // Remote execution without a secondary host still needs a gdbserver. It runs from
                // $(TargetDir) instead of $(DeployDir).
                if (!createGDBServer && IsRemoteExecution)
                {
                    createGDBServer = true;
                    sourceExe = "$(TargetDir)";
                }
                if (!createGDBServer && a.Handler == null)
                    return null;

                // AlternateRemotePath, when set, replaces both default paths.
                string remoteExe = Context.HasValidSecondaryHost ? "$(DeployPath)" : "$(TargetPath)";
                if (!string.IsNullOrEmpty(m_Settings.AlternateRemotePath)) remoteExe = m_Settings.AlternateRemotePath;
                ModifiedEnvirionment env = m_Settings.ProgramEnvironment == null ? null : ModifiedEnvirionment.FromSingleString(m_Settings.ProgramEnvironment);
                // An empty WorkingDirectory falls back to the directory chosen above.
                string workingDir = string.IsNullOrEmpty(m_Settings.WorkingDirectory) ? sourceExe : m_Settings.WorkingDirectory;
                // A handler builds its own command from the same inputs, even when createGDBServer
                // is false.
                if (a.Handler != null)
                    return a.Handler.CreateVgdbCommand(a.Host, remoteExe, m_Settings.ProgramArguments, workingDir, env, Context);
                else if (!createGDBServer) 
                    return null;
                // Macros are resolved before the escaping check below, and a null argument string
                // counts as empty.
                string args = Context.CommandTransformer.ResolveMacros(m_Settings.ProgramArguments ?? "");
                // GDBServerOverride replaces both the command name and the key used for
                // escape-mode detection.
                string gdbServerCommandKey = !string.IsNullOrEmpty(m_Settings.GDBServerOverride) ? m_Settings.GDBServerOverride : "gdbserver";
                // Argument re-escaping is done only when the arguments hold a quote or a
                // parenthesis. Under Double mode, each quoted part "x" becomes "'x'".
                if (args.IndexOfAny(new char[] { '"', '(', ')' }) != -1)
                {
                    Logger.DefaultLogHandlers.Log("Determining gdbserver argument escaping syntax...");
                    VisualGDBProjectHelpers.GDBServerArgumentEscapingMode escapingMode = m_Settings.ArgumentEscapingMode;
                    if (escapingMode == VisualGDBProjectHelpers.GDBServerArgumentEscapingMode.Autodetect)
                        escapingMode = HostHelpers.AppServices.HostConnectionFactory.GetEscapingMode(a.Connection, gdbServerCommandKey, m_Settings.GDBServerPort, a.Host);
                    if (escapingMode == VisualGDBProjectHelpers.GDBServerArgumentEscapingMode.Double)
                    {
                        var parts = SizeFormatter.SplitCommandLine(args).ToArray();
                        for (int i = 0; i < parts.Length; i++)
                        {
                            // For example, (x) is not quoted, contains a parenthesis, and first
                            // becomes "(x)", then "'(x)'" below.
                            if (!parts[i].StartsWith("\"") && parts[i].IndexOfAny(new char[] { ' ', '(', ')' }) != -1)
                                parts[i] = "\"" + parts[i] + "\"";

                            if (parts[i].StartsWith("\"") && parts[i].EndsWith("\""))
                                parts[i] = "\"'" + parts[i].Substring(1, parts[i].Length - 2) + "'\"";
                        }
                        args = string.Join(" ", parts);
                    }
                }

                return new CommandLineAction
                {
                    Command = gdbServerCommandKey,
                    Arguments = $":{m_Settings.GDBServerPort} \"{remoteExe}\" {args}",
                    WorkingDirectory = workingDir,
                    RemoteHost = a.Host,
                    Environment = env
                };
            }

            /// <summary>
            /// Remote execution through an override host alone does not count here.
            /// </summary>
            public override bool UsesRemoteHost => Context.HasValidSecondaryHost;
            public override void ConfigureSession(ProjectContext4 context, DebuggerSession gdb, TargetController host, Analyzer handler)
            {
                // A handler takes over target configuration completely, and no run or continue is
                // issued here.
                if (handler != null)
                {
                    handler.ConfigureGdbTarget(gdb, context);
                }
                else if (Context.HasValidSecondaryHost || IsRemoteExecution)
                {
                    // A remote gdbserver has already started the program, so gdb continues it
                    // rather than running it.
                    StartSession(gdb, VisualGDBProjectHelpers.SessionStartMode.UsingContinue);
                }
                else
                {
                    // For local runs, gdb itself starts the program.
                    StartSession(gdb, VisualGDBProjectHelpers.SessionStartMode.UsingRun);
                }
            }

            public override VisualGDBProjectHelpers.CommonGDBServerSettings GetServerSettings()
            {
                if (!Context.HasValidSecondaryHost)
                    return null;
                // Only sessions with a secondary host get server settings. The regex "Listening on
                // port" is what WaitForServerStart waits for.
                return new VisualGDBProjectHelpers.CommonGDBServerSettings { TerminateGDBServerOnExit = true, SuccessfullyStartedRegex = "Listening on port" };
            }

            public override void ApplyStartupCommands(ProjectContext4 context, DebuggerSession gdb, LaunchResult settings, VisualGDBProjectHelpers.GDBStartup startup, Analyzer handler)
            {
                // A handler reads target information instead of any target-select here.
                if (handler != null)
                {
                    handler.ReadTargetInfo(gdb, context);
                }
                else if (Context.HasValidSecondaryHost || IsRemoteExecution)
                {
                    // IsRemoteExecution is passed as forceHost, so in that case the host name
                    // always appears in the target address.
                    SelectRemoteTarget(gdb, context, m_Settings.GDBServerPort, IsRemoteExecution);
                }
            }

            public override CommandLineAction BuildGdbCommand(ProjectContext4 context)
            {
                string workingDir;
                // Only local runs get a working directory, WorkingDirectory or else $(TargetDir).
                // Remote runs leave it null.
                if (!Context.HasValidSecondaryHost && !IsRemoteExecution)
                {
                    workingDir = string.IsNullOrEmpty(m_Settings.WorkingDirectory) ? "$(TargetDir)" : m_Settings.WorkingDirectory;
                }
                else
                    workingDir = null;

                CommandLineAction action = CreateCommandLine(context, m_Settings, workingDir);
                SetArguments(context, action, m_Settings.DebuggedProgram, m_Settings.ProgramArguments);
                // The program's environment is merged into gdb's own only for local runs. With a
                // secondary host it was already given to gdbserver.
                if (!Context.HasValidSecondaryHost && action != null && m_Settings.ProgramEnvironment != null)
                {
                    action.Environment = ModifiedEnvirionment.Merge(action.Environment, ModifiedEnvirionment.FromSingleString(m_Settings.ProgramEnvironment), true);
                }

                return action;
            }
        }
    }
}
