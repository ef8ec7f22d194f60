using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.LinuxKernel.Core
{
	/// <summary>
	/// Debug sessions of Linux kernel projects: LoadedMethodsProvider runs gdb on the build
	/// machine against the kernel release's symbols and connects it to the kernel of the debugged
	/// machine the way the project's kernel connection says.
	/// </summary>
	internal static class DebugHelperProvider
	{
		/// <summary>
		/// The gdb port of VMware's built-in debug stub for 32-bit and 64-bit guests.
		/// </summary>
		public const int VMwareStubPort32 = 8832, VMwareStubPort64 = 8864;

		const ushort ElfMachineX86_64 = 62;

		/// <summary>
		/// The session controller of a kernel debug session.
		/// </summary>
		internal class LoadedMethodsProvider : ISessionController
		{
			readonly ProjectContext4 _Context;
			readonly LinuxKernelDebugSubsystemSettings _Settings;
			readonly LinuxKernelProjectSubsystem _Project;
			readonly KernelRelease _Release;
			TargetController _GDBHost;
			DebuggerSession _GDB;
			ITerminalSession _Stub;

			public LoadedMethodsProvider(ProjectContext4 context, LinuxKernelDebugSubsystemSettings settings, GDBSessionLaunchOptions launchOptions, LinuxKernelProjectSubsystem project, EmbeddedReleaseInfo build, KernelReleaseStore store, KernelRelease release)
			{
				_Context = context;
				_Settings = settings;
				_Project = project;
				_Release = release;
			}

			public event ChangeHandler SettingsChanged;

			public DebuggerSession Current => _GDB;

			/// <summary>
			/// The build machine, where gdb runs next to the kernel's symbols.
			/// </summary>
			public TargetController Target => _GDBHost;

			public bool IsReady => _GDB != null && _GDB.IsTransportReady && !_GDB.HasGdbExited;

			public string Title => "Linux kernel on " + RemoteHostSettings.GetUserFriendlyComputerName(_Project.ActiveHostSettings);

			public BSPEngine.StepOverInterruptsContext StepContext => null;

			/// <summary>
			/// Starts gdb on the build machine, loads the kernel's symbols and connects to the
			/// debugged kernel.
			/// </summary>
			public void ApplySettings(DebugCustomizationSettings customization, bool apply)
			{
				_GDBHost = _Context.GetRemoteHost(_Project.BuildHost, true);
				_GDB = new DebuggerSession(_Settings.AdditionalGDBSettings ?? new GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile());
				SettingsChanged?.Invoke(_GDB);
				// A stopped kernel is reached only through gdb's remote stub, which Ctrl+C
				// interrupts.
				_GDB.ReplaceStopHandler(new GdbServerTargetStub());

				CommandLineAction gdbCommand = _Context.CommandTransformer.ExpandVariables(BuildGdbCommand(), true);
				_Context.OnDebugToolLaunching(DebugTool.GDB, gdbCommand);
				_GDB.LogInfo(gdbCommand.CommandLine);
				if (_GDBHost.IsLocal)
				{
					var process = new AsyncCommandRunner(gdbCommand, _GDB, ProjectInfo2.FindAgentExecutable(false), _Settings.GenerateCtrlBreakInsteadOfCtrlC, _Context, false);
					process.Start();
					_GDB.AttachTransport(process, false);
				}
				else
				{
					var flags = CommandFlags.EnableTerminalEmulation | CommandFlags.DisableCharacterEchoing;
					if (_Settings.RunGDBWithSUDO)
						flags |= CommandFlags.UseSUDO;
					_GDB.AttachTransport(_GDBHost.StartSession(_GDB, gdbCommand, flags), true);
				}

				foreach (var cmd in _Settings.AdditionalStartupCommands.GDBPreStartupCommands.EnsureNotNull())
					_GDB.ExecuteUserCommand(_Context.CommandTransformer.ResolveMacros(cmd));

				if (!string.IsNullOrEmpty(_Release?.KernelBinary))
				{
					var response = _GDB.ExecuteCommand("-file-exec-and-symbols \"{0}\"", _Release.KernelBinary.Replace('\\', '/'));
					if (response == null || !response.Succeeded)
						throw new Exception("gdb cannot load the kernel symbols from " + _Release.KernelBinary);
				}

				Connect(_Settings.KernelConnection);

				foreach (var cmd in _Settings.AdditionalStartupCommands.GDBStartupCommands.EnsureNotNull())
					_GDB.ExecuteUserCommand(_Context.CommandTransformer.ResolveMacros(cmd));
				((MiSession)_GDB).StartupCommands = _Settings.AdditionalStartupCommands.GDBFinalizationCommands;
			}

			/// <summary>
			/// The gdb command template of the settings, or the toolchain's gdb in MI mode.
			/// </summary>
			CommandLineAction BuildGdbCommand()
			{
				var template = _Settings.GDBCommandTemplate;
				if (!string.IsNullOrEmpty(template?.Command))
				{
					var action = template.Clone();
					if (string.IsNullOrEmpty(action.Arguments))
						action.Arguments = "--interpreter mi";
					return action;
				}
				string gdb = _Context.GetToolchainDefinition()?.GDB;
				return new CommandLineAction { Command = string.IsNullOrEmpty(gdb) ? "gdb" : gdb, Arguments = "--interpreter mi" };
			}

			void Connect(KernelConnectionSettings connection)
			{
				switch (connection)
				{
					case null:
						throw new Exception("The project does not say how to connect to the debugged kernel");
					case KernelConnectionSettings.TraceOnly _:
						// Tracing needs no debugger connection.
						return;
					case KernelConnectionSettings.CustomHostPort custom:
						StartStub(custom.GDBStub, custom.GDBStubSettings);
						SelectTarget("{0}:{1}", custom.Host, custom.Port);
						return;
					case KernelConnectionSettings.VirtualMachine vm:
						bool is64 = vm.Bitness == KernelConnectionSettings.VirtualMachine.VMBitness.Force64Bit ||
							(vm.Bitness == KernelConnectionSettings.VirtualMachine.VMBitness.AutoDetet && _Release?.ELFPlatformID == ElfMachineX86_64);
						SelectTarget("localhost:{0}", is64 ? VMwareStubPort64 : VMwareStubPort32);
						return;
					case KernelConnectionSettings.KGDB kgdb:
						_GDB.ExecuteCommand("-gdb-set remotetimeout {0}", kgdb.RemoteTimeout);
						EnterKgdb(kgdb);
						SelectTarget("{0}", KgdbEndpoint(kgdb.LocalEndpoint));
						return;
					case KernelConnectionSettings.KGDBoE kgdboe:
						// kgdboe answers on the debugged machine's own address.
						SelectTarget("udp:{0}:{1}", _Project.ActiveHostSettings?.HostName, kgdboe.Port);
						return;
					default:
						// Connections through an embedded debug method need that method's stub, which a
						// kernel session does not start.
						throw new Exception("Kernel sessions cannot start connections of type " + connection.GetType().Name);
				}
			}

			static string KgdbEndpoint(KernelConnectionSettings.KGDB.LocalEndpointBase endpoint)
			{
				switch (endpoint)
				{
					case KernelConnectionSettings.KGDB.HostPort hp:
						return hp.Host + ":" + hp.Port;
					case KernelConnectionSettings.KGDB.Pipe pipe:
						return @"\\.\pipe\" + pipe.PipeName;
					case KernelConnectionSettings.KGDB.ComPort com:
						return com.COMPort;
					default:
						throw new Exception("The KGDB connection names no local endpoint");
				}
			}

			/// <summary>
			/// Points kgdboc at the given console on the debugged machine and breaks into the
			/// debugger there, unless the user switches to it by hand.
			/// </summary>
			void EnterKgdb(KernelConnectionSettings.KGDB kgdb)
			{
				if (kgdb.ManualSwitchFromKDB)
					return;
				var target = _Context.GetRemoteHost(_Project.ActiveHostSettings, false);
				if (target == null)
					return;
				if (!string.IsNullOrEmpty(kgdb.KgdbocArguments))
					target.Succeeds("sh", "-c \"echo " + kgdb.KgdbocArguments + " > /sys/module/kgdboc/parameters/kgdboc\"", null, null, null, -1, CommandFlags.UseSUDO);
				// The sysrq trigger stops the kernel, so the command never returns normally; a short
				// timeout keeps the session going.
				target.Succeeds("sh", "-c \"echo g > /proc/sysrq-trigger\"", null, null, null, 3000, CommandFlags.UseSUDO);
			}

			void StartStub(CommandLineAction stubCommand, CommonGDBServerSettings stubSettings)
			{
				if (string.IsNullOrEmpty(stubCommand?.Command))
					return;
				var command = _Context.CommandTransformer.ExpandVariables(stubCommand, true);
				_Context.OnDebugToolLaunching(DebugTool.GDBServer, command);
				var host = _Context.GetRemoteHost(command.RemoteHost, true);
				_Stub = host.OpenConsole(command, CommandFlags.EnableTerminalEmulation);
				if (_Stub == null)
					throw new Exception("Cannot start " + command.Command);
				_Context.Consoles.RegisterConsole(ConsoleManager.ConsoleType.GdbServer, ConsoleManager.MessageSource.GdbStub, _Stub, null);
				GdbDebugSession2.WaitForServerStart(new LaunchResult(host.RemoteSettings) { tool = _Stub, settings = stubSettings ?? new CommonGDBServerSettings() });
			}

			void SelectTarget(string format, params object[] args)
			{
				string target = string.Format(format, args);
				var response = _GDB.ExecuteCommand("-target-select remote {0}", target);
				if (response == null || !response.Succeeded)
					throw new Exception("gdb cannot connect to the kernel at " + target);
			}

			/// <summary>
			/// Lets the kernel run. A hanging machine is only examined, so it stays stopped.
			/// </summary>
			public void Reset()
			{
				if (_Settings.KernelConnection is KernelConnectionSettings.TraceOnly || _Settings.SessionSettings?.DebugHangingMachine == true)
				{
					_GDB.ReportForcedStop(null);
					return;
				}
				if (!_GDB.ResumeContinue(out string error))
					throw new Exception(error);
			}

			/// <summary>
			/// Makes gdb read the registers from the kernel again, e.g. after the machine was
			/// stopped from outside the debugger.
			/// </summary>
			public void Refresh()
			{
				if (_GDB != null && !_GDB.IsTargetRunning)
					_GDB.ExecuteCliCommand("flushregs");
			}

			public void RunLaunchCommand(GdbConsoleLog log)
			{
				throw new NotSupportedException("A Linux kernel cannot be started without debugging");
			}

			public IEnumerable<IHighLevelLanguageEngine> GetLanguageEngines() => null;

			public void TryGetRange(int threadId, int register, out uint result)
			{
				DebugSubsystemBase.ReadRegister(_GDB, threadId, register, out result);
			}

			/// <summary>
			/// Lets go of the kernel (with the connection's own detach command) and ends the stub.
			/// </summary>
			public void Dispose()
			{
				if (_GDB != null && _GDB.IsSessionActive && !_GDB.HasGdbExited)
				{
					try
					{
						if (_Settings.KernelConnection is KernelConnectionSettings.CustomHostPort custom && !string.IsNullOrEmpty(custom.AdditionalDetachCommand))
							_GDB.ExecuteUserCommand(custom.AdditionalDetachCommand);
						_GDB.ExecuteCommand("-target-detach");
					}
					catch
					{
					}
				}
				_Stub?.TerminateProgram();
				_Stub?.Dispose();
				_Stub = null;
			}
		}
	}
}
