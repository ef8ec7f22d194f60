using System;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;

partial class GdbDebugSession2
{
    public abstract partial class LaunchStrategy
    {
        /// <summary>
        /// Attaches to a running program: through gdbserver --attach on the target when the project
        /// deploys to another machine, or by gdb itself otherwise. The process ID is found by
        /// ResolveAttachPid before the server command is built.
        /// </summary>
        private class AttachStrategy : LaunchStrategy
        {
            readonly GDBLaunchParametersAttach m_Settings;

            public AttachStrategy(GDBLaunchParametersAttach settings, ProjectContext4 context, bool updateActiveExecutable) : base(context)
            {
                m_Settings = settings;
            }

            public override bool UsesRemoteHost => Context.HasValidSecondaryHost;

            public override CommandLineAction BuildServerCommand(LaunchContext a)
            {
                // Without a target machine gdb attaches by itself, and no analysis tool can take
                // over an already running program.
                if (!Context.HasValidSecondaryHost)
                    return null;
                return new CommandLineAction
                {
                    Command = !string.IsNullOrEmpty(m_Settings.GDBServerOverride) ? m_Settings.GDBServerOverride : "gdbserver",
                    Arguments = $"--attach :{m_Settings.GDBServerPort} {attachedPid}",
                    RemoteHost = a.Host,
                };
            }

            public override CommonGDBServerSettings GetServerSettings()
            {
                if (!Context.HasValidSecondaryHost)
                    return null;
                return new CommonGDBServerSettings { TerminateGDBServerOnExit = true, SuccessfullyStartedRegex = "Listening on port" };
            }

            public override CommandLineAction BuildGdbCommand(ProjectContext4 context)
            {
                CommandLineAction action = CreateCommandLine(context, m_Settings, null);
                SetArguments(context, action, m_Settings.DebuggedProgram, null);
                return action;
            }

            public override void ApplyStartupCommands(ProjectContext4 context, DebuggerSession gdb, LaunchResult settings, GDBStartup startup, Analyzer handler)
            {
                if (Context.HasValidSecondaryHost)
                    SelectRemoteTarget(gdb, context, settings?.port > 0 ? settings.port : m_Settings.GDBServerPort);
            }

            public override void ConfigureSession(ProjectContext4 context, DebuggerSession gdb, TargetController host, Analyzer handler)
            {
                // gdbserver has attached already; gdb attaches itself when it runs next to the
                // program. Either way the program is stopped afterwards unless asked otherwise.
                if (!Context.HasValidSecondaryHost)
                    StartSession(gdb, SessionStartMode.AttachToPID, attachedPid);
                if (m_Settings.NoInitialStop)
                    StartSession(gdb, SessionStartMode.UsingContinue);
                else
                    gdb.ReportForcedStop(null);
            }
        }

        /// <summary>
        /// Connects gdb to a gdb stub that the launch settings start (or that already runs) and
        /// lets the target go on.
        /// </summary>
        private class GdbStubStrategy : LaunchStrategy
        {
            readonly GDBLaunchParametersGDBStub m_Settings;

            public GdbStubStrategy(GDBLaunchParametersGDBStub settings, ProjectContext4 context, bool updateActiveExecutable) : base(context)
            {
                m_Settings = settings;
            }

            public override bool UsesRemoteHost => false;

            /// <summary>
            /// The stub command of the settings; null when the stub is started outside the session.
            /// </summary>
            public override CommandLineAction BuildServerCommand(LaunchContext a)
            {
                if (string.IsNullOrEmpty(m_Settings.GDBStubCommand?.Command))
                    return null;
                return m_Settings.GDBStubCommand.Clone();
            }

            public override CommonGDBServerSettings GetServerSettings() => m_Settings.GDBServerSettings;

            public override CommandLineAction BuildGdbCommand(ProjectContext4 context)
            {
                CommandLineAction action = CreateCommandLine(context, m_Settings, null);
                SetArguments(context, action, m_Settings.DebuggedProgram, null);
                return action;
            }

            public override void ApplyStartupCommands(ProjectContext4 context, DebuggerSession gdb, LaunchResult settings, GDBStartup startup, Analyzer handler)
            {
                // A port reported by the stub wins over the configured one.
                SelectRemoteTarget(gdb, context, settings?.port > 0 ? settings.port : m_Settings.GDBServerPort);
            }

            public override void ConfigureSession(ProjectContext4 context, DebuggerSession gdb, TargetController host, Analyzer handler)
            {
                StartSession(gdb, SessionStartMode.UsingContinue);
            }
        }

        /// <summary>
        /// Runs gdb with the user's own command line, gdb server command and target selection
        /// command, and starts the session the way the settings say.
        /// </summary>
        private class CustomStrategy : LaunchStrategy
        {
            readonly GDBLaunchParametersCustom m_Settings;

            public CustomStrategy(GDBLaunchParametersCustom settings, ProjectContext4 context, bool updateActiveExecutable) : base(context)
            {
                m_Settings = settings;
            }

            public override bool UsesRemoteHost => false;

            public override CommandLineAction BuildServerCommand(LaunchContext a)
            {
                if (string.IsNullOrEmpty(m_Settings.GDBServerCommand?.Command))
                    return null;
                return m_Settings.GDBServerCommand.Clone();
            }

            public override CommonGDBServerSettings GetServerSettings() => m_Settings.GDBServerSettings;

            public override CommandLineAction BuildGdbCommand(ProjectContext4 context)
            {
                CommandLineAction action = CreateCommandLine(context, m_Settings, m_Settings.GDBDirectory);
                action.Arguments = m_Settings.GDBArguments;
                return action;
            }

            public override void ApplyStartupCommands(ProjectContext4 context, DebuggerSession gdb, LaunchResult settings, GDBStartup startup, Analyzer handler)
            {
                if (!string.IsNullOrEmpty(m_Settings.TargetSelectionCommand))
                    gdb.ExecuteUserCommand(context.CommandTransformer.ResolveMacros(m_Settings.TargetSelectionCommand));
            }

            public override void ConfigureSession(ProjectContext4 context, DebuggerSession gdb, TargetController host, Analyzer handler)
            {
                SessionStartMode mode = m_Settings.SessionStartMode;
                // Auto-detection continues a target that gdb was connected to (a server or a
                // selected target) and runs a program that gdb starts itself.
                if (mode == SessionStartMode.AutoDetect)
                {
                    bool connected = !string.IsNullOrEmpty(m_Settings.TargetSelectionCommand) || !string.IsNullOrEmpty(m_Settings.GDBServerCommand?.Command);
                    mode = connected ? SessionStartMode.UsingContinue : SessionStartMode.UsingRun;
                }
                StartSession(gdb, mode, attachedPid);
            }
        }

        /// <summary>
        /// Debugs a Python script: gdb runs the interpreter with the script, through gdbserver
        /// when the project deploys to another machine. A core dump is opened together with the
        /// interpreter that wrote it.
        /// </summary>
        private class PythonStrategy : LaunchStrategy
        {
            readonly GDBLaunchParametersPython m_Settings;

            public PythonStrategy(GDBLaunchParametersPython settings, ProjectContext4 context, bool updateActiveExecutable) : base(context)
            {
                m_Settings = settings;
            }

            bool IsCoreDump => !string.IsNullOrEmpty(m_Settings.CoreDumpFile);

            public override bool UsesRemoteHost => Context.HasValidSecondaryHost;

            string ScriptArguments => $"\"{m_Settings.DebuggedProgram}\" {m_Settings.ProgramArguments}".TrimEnd();

            public override CommandLineAction BuildServerCommand(LaunchContext a)
            {
                if (!Context.HasValidSecondaryHost || IsCoreDump)
                    return null;
                return new CommandLineAction
                {
                    Command = !string.IsNullOrEmpty(m_Settings.GDBServerOverride) ? m_Settings.GDBServerOverride : "gdbserver",
                    Arguments = $":{m_Settings.GDBServerPort} {m_Settings.PythonExecutable} {ScriptArguments}",
                    WorkingDirectory = string.IsNullOrEmpty(m_Settings.WorkingDirectory) ? "$(DeployDir)" : m_Settings.WorkingDirectory,
                    RemoteHost = a.Host,
                    Environment = m_Settings.ProgramEnvironment == null ? null : ModifiedEnvirionment.FromSingleString(m_Settings.ProgramEnvironment),
                };
            }

            public override CommonGDBServerSettings GetServerSettings()
            {
                if (!Context.HasValidSecondaryHost || IsCoreDump)
                    return null;
                return new CommonGDBServerSettings { TerminateGDBServerOnExit = true, SuccessfullyStartedRegex = "Listening on port" };
            }

            public override CommandLineAction BuildGdbCommand(ProjectContext4 context)
            {
                bool local = !Context.HasValidSecondaryHost;
                string workingDir = local ? (string.IsNullOrEmpty(m_Settings.WorkingDirectory) ? "$(TargetDir)" : m_Settings.WorkingDirectory) : null;
                CommandLineAction action = CreateCommandLine(context, m_Settings, workingDir);
                string mi = IsLldbCommand(action) ? "" : "--interpreter mi ";
                if (IsCoreDump)
                    action.Arguments = $"{mi}-c \"{m_Settings.CoreDumpFile}\" \"{m_Settings.PythonExecutable}\"";
                else if (local)
                    action.Arguments = $"{mi}--args \"{m_Settings.PythonExecutable}\" {ScriptArguments}";
                else
                    action.Arguments = $"{mi}\"{m_Settings.PythonExeOnGDBMachine ?? m_Settings.PythonExecutable}\"";

                // The script's environment goes to gdb only when gdb starts the interpreter itself.
                if (local && !IsCoreDump && m_Settings.ProgramEnvironment != null)
                    action.Environment = ModifiedEnvirionment.Merge(action.Environment, ModifiedEnvirionment.FromSingleString(m_Settings.ProgramEnvironment), true);
                return action;
            }

            public override void ApplyStartupCommands(ProjectContext4 context, DebuggerSession gdb, LaunchResult settings, GDBStartup startup, Analyzer handler)
            {
                if (!string.IsNullOrEmpty(m_Settings.PythonSymbolsOnGDBMachine))
                    gdb.ExecuteCommand("-file-symbol-file {0}", m_Settings.PythonSymbolsOnGDBMachine.Replace('\\', '/'));
                if (Context.HasValidSecondaryHost && !IsCoreDump)
                    SelectRemoteTarget(gdb, context, settings?.port > 0 ? settings.port : m_Settings.GDBServerPort);
            }

            public override void ConfigureSession(ProjectContext4 context, DebuggerSession gdb, TargetController host, Analyzer handler)
            {
                // A core dump is only examined; a remote interpreter was started by gdbserver.
                if (IsCoreDump)
                    StartSession(gdb, SessionStartMode.NoAutoStart);
                else if (Context.HasValidSecondaryHost)
                    StartSession(gdb, SessionStartMode.UsingContinue);
                else
                    StartSession(gdb, SessionStartMode.UsingRun);
            }
        }
    }
}
