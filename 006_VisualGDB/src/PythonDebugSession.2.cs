/*
 * Runs a Python program under GDB (or LLDB) by debugging the Python interpreter itself. When
 * breakpoint support is requested, the constructor first prepares a C breakpoint module and a
 * wrapper script; these are placed on the interpreter's command line before the user's script. In
 * v3 mode the constructor also finds the interpreter and its debug symbols, mirroring them into
 * the local toolchain sysroot and downloading them from the target when missing. It then copies
 * the module and the *.py scripts to the target. The later overrides read the fields set here:
 * CreateGdbServerAction and CreateDebugCommand build the command lines, and ConfigureGdbCommands
 * loads the symbols and attaches to gdbserver. PythonPathMapper converts .py paths between the
 * deploy directory and the local script directory.
 */
using Microsoft.Win32;
using ZalmeZa.Commands;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;
using MeldeTia.Tools;

partial class PythonDebugSession : GDBDebugSession
{
	readonly GDBLaunchParametersPython L;

	/// <summary>
	/// Holds the two paths that are passed to the interpreter ahead of the debugged script.
	/// </summary>
	struct PythonWrapperPaths
	{
		public string BreakpointScript;
		public string BreakpointModulePath;

		public override string ToString() => $"{BreakpointScript} ; {BreakpointModulePath}";

	    /// <summary>
	    /// Returns both paths quoted, with a trailing space, so the result can sit directly before
	    /// the quoted script path in a format string. If either path is null, as in a default
	    /// instance, it adds nothing.
	    /// </summary>
	    public string ToQuotedArguments()
	    {
            if (BreakpointScript == null || BreakpointModulePath == null)
                return string.Empty;
	        return $"\"{BreakpointScript}\" \"{BreakpointModulePath}\" ";
	    }
	}

	/// <summary>
	/// Stays default, with both paths null, unless requireHookables and StepAndBreakpointSupport
	/// are both true.
	/// </summary>
	readonly PythonWrapperPaths m_BreakpointScriptParameters;

	public PythonDebugSession(GDBLaunchParametersPython lp, VCMIDebugSession coordinator, bool requireHookables) : base(coordinator)
	{
		L = lp;
        if (requireHookables && L.StepAndBreakpointSupport)
		    m_BreakpointScriptParameters = BuildBreakpointModule(coordinator);

		if (coordinator.v3)
		{
			// Explicit interpreter and symbol paths are used only when both are given; otherwise
			// the paths are derived, and only when requireHookables is set.
			if (L.PythonExeOnGDBMachine != null && L.PythonSymbolsOnGDBMachine != null)
			{
				v3_interpreterPath = L.PythonExeOnGDBMachine;
				v3_symbolFile = L.PythonSymbolsOnGDBMachine;
			}
            else if(requireHookables)
            {
			    if (string.IsNullOrEmpty(L.PythonExecutable))
					throw new Exception("Python executable not specified in settings");

				string pythonPath = L.PythonExecutable;
				// A bare name such as "python3" is resolved with "which" in the chroot context.
				// The result must be an absolute path, or the constructor throws.
				if (pythonPath[0] != '/')
					pythonPath = coordinator.ChrootContext.CheckChrootOutput("which", pythonPath);
				if (string.IsNullOrEmpty(pythonPath) || pythonPath[0] != '/')
					throw new Exception("Cannot detect full path of the Python executable");

				ExtensionHost.Log("Full path of Python executable: " + pythonPath);

				var toolchain = coordinator.LookupToolchain();
				if (toolchain?.Location == null)
					throw new Exception("Cannot detect the build toolchain. Python debugging will not be possible.");
			
				string sysroot = null;

				// The sysroot is looked up in order: the BSP toolchain's relative sysroot, then
				// Toolchain.xml in the toolchain location (load errors are ignored), then the
				// default sysroot.
				if (!string.IsNullOrEmpty(toolchain?.BSPToolchainObject?.Toolchain?.RelativeSysrootPath))
					sysroot = Path.Combine(toolchain.BSPToolchainObject.Directory, toolchain.BSPToolchainObject.Toolchain.RelativeSysrootPath);
				else
                {
                    try
				    {
					    var toolchainDef = BSPEngine.XmlTools.LoadObject<BSPEngine.Toolchain>(Path.Combine(toolchain.Location, "Toolchain.xml"));
					    if (toolchainDef != null && toolchainDef.RelativeSysrootPath != null)
						    sysroot = Path.Combine(toolchain.Location, toolchainDef.RelativeSysrootPath);
				    }
				    catch
				    {
				    }
                }

				if (sysroot == null)
					sysroot = ToolchainSysroots.GetDefaultSysroot(toolchain);

				var localFiles = coordinator.LocalFiles;
				if (string.IsNullOrEmpty(sysroot) || !localFiles.DirectoryExists(sysroot))
					throw new Exception("Invalid sysroot directory: " + sysroot);

				ExtensionHost.Log("Toolchain sysroot: " + sysroot);

				// Plain concatenation works because pythonPath starts with '/'. For example,
				// sysroot C:\sr and /usr/bin/python3 give C:\sr/usr/bin/python3, a local mirror of
				// the target file.
				string localPython = sysroot + pythonPath;
				if (!localFiles.Exists(localPython))
				{
					localFiles.EnsureParentDirectoryExists(PathHelper.GetDirectoryName(localPython));
					// A missing copy can be downloaded only when the file system is local;
					// otherwise the user must copy it by hand.
					if (localFiles.IsLocal)
					{
						if (!coordinator.ChrootContext.DownloadFile(pythonPath, localPython, out var error))
							throw new Exception("Cannot download " + pythonPath + " to " + localPython + ": " + error);
					}
					else
						throw new Exception(localPython + " not found. Please download it from the target manually.");
				}

				v3_interpreterPath = localPython;

				// Symbols are looked for only on a local file system, using the debug link name
				// read from the mirrored executable.
				if (localFiles.IsLocal)
				{
					var symbolFile = NixExecutableFile.FromLocalFile(localPython);
					if (symbolFile.DebugLinkFileName != null)
					{
						// For /usr/bin/python3 with debug link x.debug, this gives
						// /usr/lib/debug/usr/bin/x.debug, which is then prefixed with the sysroot
						// for the local copy.
						string lastKnownSymbols = "/usr/lib/debug" + PathHelper.GetDirectoryName(pythonPath) + "/" + symbolFile.DebugLinkFileName;
						string localSymbolPath = sysroot + lastKnownSymbols;

						// When neither copy exists, the user is offered instructions. The target
						// is then checked again, and the constructor throws only if the file is
						// still missing there.
						if (!localFiles.Exists(localSymbolPath) && !coordinator.ChrootContext.Exists(lastKnownSymbols))
                        {
						    if (MessageBoxService.AskYesNo(
                                "Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?"))
                            {
                                Process.Start("http://support.example/pythonsymbols");
                            }

						    if (!coordinator.ChrootContext.Exists(lastKnownSymbols))
							    throw new Exception("Python symbols for " + symbolFile.DebugLinkFileName + " not found. Please try installing the python-dbg package manually.");
                        }

						localFiles.EnsureParentDirectoryExists(PathHelper.GetDirectoryName(localSymbolPath));
						// Downloaded whenever the target has it, even when a local copy exists, so
						// the sysroot copy matches the target.
						if (coordinator.ChrootContext.Exists(lastKnownSymbols) && !coordinator.ChrootContext.DownloadFile(lastKnownSymbols, localSymbolPath, out var dbgError))
							throw new Exception("Cannot download " + lastKnownSymbols + " to " + localSymbolPath + ": " + dbgError);

						ExtensionHost.Log("Full path of Python symbol file: " + localSymbolPath);
						v3_symbolFile = localSymbolPath;
					}
				}
			}
		}

		// Copies the breakpoint module into $(TargetDir) on the launch host. It also uploads the
		// *.py files found at the top level of DeployedScriptDirectory into $(DeployDir).
		if (coordinator.v3 && requireHookables)
		{
			if(m_BreakpointScriptParameters.BreakpointModulePath != null)
			{
				FileTransferAction breakpointFT = new FileTransferAction()
				{
					SourceHost = coordinator.DeploySourceHost,
					DestinationHost = coordinator.LaunchTargetHost,
					SourceFilePath = m_BreakpointScriptParameters.BreakpointModulePath,
					DestinationFilePath = "$(TargetDir)/" + PathHelper.GetFileName(m_BreakpointScriptParameters.BreakpointModulePath)
				};

				coordinator.FileTransferToGDB(breakpointFT, null, true);
			}

			if(!string.IsNullOrEmpty(L.DeployedScriptDirectory))
			{
				ExtensionHost.Log($"Uploading Python scripts from {L.DeployedScriptDirectory}...");
				coordinator.ChrootContext.UploadFiles(coordinator.PathVariables.Resolve("$(DeployDir)"), Directory.GetFiles(coordinator.PathVariables.Resolve(L.DeployedScriptDirectory), "*.py").Select(f => new FileTransfer(Path.GetFileName(f), f)));
			}
		}
		
	}

	/// <summary>
	/// Prepares the C module source with the embedded compiler and finds the wrapper script next to
	/// the executing assembly. ChrootContext is used in preference to LocalFiles. On a remote file
	/// system the script is uploaded once, under a prefixed name in the work directory. On a local
	/// one, a path containing a space is replaced by a copy next to LocalMachineChrootPath, which
	/// overwrites any earlier copy.
	/// </summary>
	private static PythonWrapperPaths BuildBreakpointModule(VCMIDebugSession coordinator)
	{
		string breakpointModuleSource = VisualGDBToolEmbeddedLibrary.CCompiler.PrepareSourceFile(coordinator, ModuleBuildOptions, "PythonBreakpointModule.c", "-shared -ggdb -O0");

		string pythonWrapperSourcePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PythonDebugWrapper.py");

		var localFiles = coordinator.ChrootContext ?? coordinator.LocalFiles;

		if (localFiles != null && !localFiles.IsLocal)
		{
			string pythonSanitizerPath2 = localFiles.WorkDirectory + "/com_dravidor_" + Path.GetFileName(pythonWrapperSourcePath);

			if (!localFiles.Exists(pythonSanitizerPath2))
			{
				if (!localFiles.UploadFile(pythonSanitizerPath2, pythonWrapperSourcePath))
					throw new Exception("Failed to upload " + pythonWrapperSourcePath + " to " + pythonSanitizerPath2);
			}

			pythonWrapperSourcePath = pythonSanitizerPath2;
		}
        else if (pythonWrapperSourcePath.Contains(" "))
        {
            string pythonSanitizerPath2 = Path.Combine(Path.GetDirectoryName(coordinator.LocalMachineChrootPath), Path.GetFileName(pythonWrapperSourcePath));
            File.Copy(pythonWrapperSourcePath, pythonSanitizerPath2, true);
            pythonWrapperSourcePath = pythonSanitizerPath2;
        }

        return new PythonWrapperPaths() { BreakpointModulePath = breakpointModuleSource, BreakpointScript = pythonWrapperSourcePath };
	}

	public override CommandLineAction CreateGdbServerAction(BreakpointCallbackParameters pars)
	{
		// Attaching to an existing process is rejected. Outside v3 no gdbserver action is created.
		if (pars.ProcessID != null)
			throw new Exception("Please switch debug start settings to 'New instance' in order to profile it.");

		if (!Coordinator.v3)
			return null;

		string scriptPath = Coordinator.PathVariables.Resolve(L.DebuggedProgram);
		string resovedScriptDir = Coordinator.PathVariables.Resolve(L.DeployedScriptDirectory)?.TrimEnd('/', '\\');

		// Scripts under the deployed script directory are rewritten relative to $(DeployDir). For
		// example, C:\p\s\sub\a.py with directory C:\p\s becomes $(DeployDir)/sub/a.py. Trimming
		// trailing separators and appending "\" keeps C:\p\s2 from matching.
		if (scriptPath != null && resovedScriptDir != null && scriptPath.Replace('/', '\\').StartsWith(resovedScriptDir + "\\", StringComparison.InvariantCultureIgnoreCase))
			scriptPath = "$(DeployDir)/" + scriptPath.Substring(resovedScriptDir.Length + 1).Replace('\\', '/');

		// The arguments take the form ":port interpreter [wrapper module] "script" args", so
		// gdbserver starts the interpreter with the wrapper paths first.
		CommandLineAction res = new CommandLineAction()
		{
			Command = !string.IsNullOrEmpty(L.GDBServerOverride) ? L.GDBServerOverride : "gdbserver",
			Arguments = string.Format(":{0} {1} {2}\"{3}\" {4}", L.GDBServerPort, L.PythonExecutable, m_BreakpointScriptParameters.ToQuotedArguments(), scriptPath, L.ProgramArguments),
			WorkingDirectory = string.IsNullOrEmpty(L.WorkingDirectory) ? "$(DeployDir)" : L.WorkingDirectory,
			RemoteHost = pars.GDBServerHost,
			Environment = L.ProgramEnvironment == null ? null : ModifiedEnvirionment.FromSingleString(L.ProgramEnvironment),
		};

		return res;
	}

	public override bool IsRemoteDeployment => Coordinator.v3;

	public override void StartDebugSession(VCMIDebugSession coordinator, GdbSession gdb, TargetFileSystem files, StartupOptions options)
	{
		// A core dump is only loaded, never run. In v3 the gdbserver process is resumed with
		// continue; otherwise the interpreter is started with run.
		if(!string.IsNullOrEmpty(L.CoreDumpFile))
		{
			StartSystemGDB(gdb, SessionStartMode.NoAutoStart);
			return;
		}

		if (Coordinator.v3)
			StartSystemGDB(gdb, SessionStartMode.UsingContinue);
		else
			StartSystemGDB(gdb, SessionStartMode.UsingRun);
	}

	public override CommonGDBServerSettings CreateServerSettings()
	{
		if (!Coordinator.v3)
			return null;

		// Start-up is detected by matching gdbserver's "Listening on port" output, and gdbserver
		// is ended with the session.
		return new CommonGDBServerSettings()
		{
			TerminateGDBServerOnExit = true,
			SuccessfullyStartedRegex = "Listening on port"
		};
	}

	public override void ConfigureGdbCommands(VCMIDebugSession coordinator, GdbSession gdb, GDBSessionContext context, GDBStartup startup, StartupOptions options)
	{
		if(Coordinator.v3)
		{
			// The symbol file path gets forward slashes before it is passed to GDB, and then the
			// session attaches to the gdbserver port.
			if(!string.IsNullOrEmpty(v3_symbolFile))
				gdb.ExecuteCommand("-file-symbol-file {0}", v3_symbolFile.Replace('\\', '/'));
			AttachToGDBServer(gdb, coordinator, L.GDBServerPort, false);
		}
	}

	public override CommandLineAction CreateDebugCommand(VCMIDebugSession coordinator)
	{
		// In v3 no working directory is set here, because the gdbserver action carries its own.
		string workingDir = Coordinator.v3 ? null : (string.IsNullOrEmpty(L.WorkingDirectory) ? "$(TargetDir)" : L.WorkingDirectory);
		var gdbSettings = BuildGDBCommandLine(coordinator, L, workingDir);
        var isLLDB = IsLLDB(gdbSettings);
	    
		// Without v3, local GDB runs the interpreter with --args so that the wrapper paths, script
		// and arguments reach Python. LLDB drops the MI options. In v3 GDB is given only the
		// interpreter, preferring the sysroot copy, and the environment goes to gdbserver instead.
		if (!Coordinator.v3)
		{
			if (!string.IsNullOrEmpty(L.CoreDumpFile))
				gdbSettings.Arguments = string.Format("{2} -c \"{0}\" \"{1}\"", L.CoreDumpFile, L.PythonExecutable, isLLDB ? "" : "--interpreter mi");
			else
				gdbSettings.Arguments = string.Format("{4} \"{0}\" {1}\"{2}\" {3}", L.PythonExecutable, m_BreakpointScriptParameters.ToQuotedArguments(), L.DebuggedProgram, L.ProgramArguments, isLLDB ? "" : "--interpreter mi --args");
		}
		else
			gdbSettings.Arguments = string.Format("{0}\"{1}\"", isLLDB ? "" : "--interpreter mi ", v3_interpreterPath ?? L.PythonExecutable);

		if (!Coordinator.v3 && gdbSettings != null && L.ProgramEnvironment != null)
			gdbSettings.Environment=ModifiedEnvirionment.Merge(gdbSettings.Environment, ModifiedEnvirionment.FromSingleString(L.ProgramEnvironment), true);

		return gdbSettings;
	}

	/// <summary>
	/// Maps only .py paths; all other paths are handled by the base mapper.
	/// </summary>
	public class PythonPathMapper : SourcePathMapper
	{
		readonly string m_ScriptDirectory;

		public PythonPathMapper(string scriptDirectory) : base(null)
		{
			m_ScriptDirectory = scriptDirectory;
		}

		/// <summary>
		/// Maps a target path under $(DeployDir) into the script directory with backslashes. For
		/// example, /home/u/app/pkg/a.py with deploy dir /home/u/app and script dir C:\s gives
		/// C:\s\pkg\a.py. The checks here are case-sensitive.
		/// </summary>
		public override string ToHostPath(string path, TargetFileSystem files, VariableManager variables, SourcePathMapper.MappingMode mode = SourcePathMapper.MappingMode.Default)
		{
			if (path != null && path.EndsWith(".py"))
			{
				string deployDir = variables.Resolve("$(DeployDir)").TrimEnd('/', '\\');
				if (path.StartsWith(deployDir + "/"))
					return (variables.Resolve(m_ScriptDirectory) + "/" + path.Substring(deployDir.Length + 1)).Replace('/', '\\');
			}

			return base.ToHostPath(path, files, variables, mode);
		}

		/// <summary>
		/// The reverse mapping, which matches the extension and the directory case-insensitively.
		/// For example, C:\s\pkg\a.py becomes the resolved $(DeployDir)/pkg/a.py.
		/// </summary>
		public override string ToDeployPath(string path, VariableManager variables)
		{
			if (path != null && path.EndsWith(".py", StringComparison.CurrentCultureIgnoreCase))
			{
				string scriptDir = variables.Resolve(m_ScriptDirectory).TrimEnd('/', '\\');
				if (path.Replace('/', '\\').StartsWith(scriptDir + "\\", StringComparison.InvariantCultureIgnoreCase))
					return variables.Resolve("$(DeployDir)/" + path.Substring(scriptDir.Length + 1).Replace('\\', '/'));
			}

			return base.ToDeployPath(path, variables);
		}
	}
}
