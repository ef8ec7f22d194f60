/*
 * A wizard page that collects the Python executable, the include directory and the mixed
 * C++/Python option, and turns them into PythonWizardSettings when the wizard advances.
 * SetGlobalSettings supplies the host, toolchain and build mode that CommitPage relies on. If no
 * include directory is typed in, CommitPage opens the host and runs CheckPython. CheckPython reads
 * the version, probes for Python.h and, on remote hosts, asks gdb whether main has line
 * information. Missing headers or symbols can be installed as packages and then checked again. The
 * built settings are cached until PythonExe or IncludeDirectory change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.Backend;
using System.Threading;
using VisualGDB.GUI.WPF;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Wizard.Toolchains;
using System.Text.RegularExpressions;
using VisualGDB.Linux_Packages;
using VisualGDBExtensibility;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for PythonWizardPage.xaml
	/// </summary>
	internal partial class PythonWizardPage : UserControl
	{
		public PythonWizardPage()
		{
			InitializeComponent();
			this.DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }
		#region Custom Event Handlers
		private void FolderSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapPath(e);
		}
		#endregion

		public class ControllerImpl : WPFWizardPageController
		{
			private PythonWizardPage _Control;
			private ToolchainDefinition _Toolchain;
			private RemoteHostSettings _PythonHost;
			private bool _CppAndPython = true;
			/// <summary>
			/// Cached result of CommitPage. Null means detection must run again on the next
			/// advance.
			/// </summary>
			private PythonWizardSettings _WizardSettings;
			private bool _BuildOnWindows;
			private string _IncludeDirectory;
			private string _PythonExe;

			public ControllerImpl(PythonWizardPage control) : base (control, "Python Settings")
			{
				_Control = control;
				// Default name, resolved as a command on the target or through the toolchain
				// shell.
				PythonExe = "python";
			}

			public void SetGlobalSettings(RemoteHostSettings pythonHost, ToolchainDefinition toolchain, bool buildOnWindows)
			{
				_PythonHost = pythonHost;
				_Toolchain = toolchain;
				_BuildOnWindows = buildOnWindows;
				RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, pythonHost, null);
			}

			public PythonWizardSettings Settings => _WizardSettings;


			/// <summary>
			/// Header and debug-symbol packages, with a default package name and an RPM
			/// alternative. CommitPage picks the 2.x or 3.x entry from the first character of the
			/// detected version.
			/// </summary>
			private static LinuxPackage Python2Symbols = new LinuxPackage() { DefaultPackageName = "python-dbg", AlternativeRPMPackageName = "python-debuginfo", UserFriendlyName = "Python 2.x symbols" };
			private static LinuxPackage Python3Symbols = new LinuxPackage() { DefaultPackageName = "python3-dbg", AlternativeRPMPackageName = "python3-debuginfo", UserFriendlyName = "Python 3.x symbols" };
			private static LinuxPackage Python2Headers = new LinuxPackage() { DefaultPackageName = "python-dev", AlternativeRPMPackageName = "python-devel", UserFriendlyName = "Python 2.x headers" };
			private static LinuxPackage Python3Headers = new LinuxPackage() { DefaultPackageName = "python3-dev", AlternativeRPMPackageName = "python3-devel", UserFriendlyName = "Python 3.x headers" };

			/// <summary>
			/// Version is major.minor, such as 3.8. VerifiedIncludeDirectory is null when no
			/// Python.h was found. SymbolsVerified stays null when symbols were not checked (local
			/// target, or gdb failed), and is false when gdb found no valid line for main.
			/// </summary>
			private struct PythonCheckResult
			{
				public string Version;
				public string VerifiedIncludeDirectory;
				public bool? SymbolsVerified;
			}

			private static PythonCheckResult CheckPython(TargetController tgt, string executableName, string toolchainLocation, ModifiedEnvirionment toolchainEnv)
			{
				// The three step names match the three ReportTaskCompletion calls, in order.
				return HostHelpers.AppServices.ExecuteSafe<PythonCheckResult>(p =>
				{
					// "Python 3.8.10" gives group 1 = "3.8". "Python 2.7" also matches, through
					// the end-of-string alternative.
					Regex re = new Regex("Python[ \\t]+([0-9]+\\.[0-9]+)(\\.|$)");

					string output;
					// On a local target, the command runs through sh.exe from the toolchain, with
					// the toolchain's bin directory and environment passed in.
					if (tgt.IsLocal)
						output = tgt.ExecuteFirstLine(toolchainLocation + "\\bin\\sh.exe", $" -c \"{executableName} --version\"", toolchainLocation + "\\bin", toolchainEnv, -1, true);
					else
						output = tgt.ExecuteFirstLine(executableName, "--version", null, null, -1, true);

					if (output == null)
						throw new Exception("Failed to launch " + executableName);

					var m = re.Match(output);
					if (!m.Success)
						throw new Exception("Cannot detect Python version. Please specify the Python include directory manually.");

					p.ReportTaskCompletion(true);
					var result = new PythonCheckResult() { Version = m.Groups[1].Value };
					// Debug interpreters get a suffix. python2.7-dbg reporting 2.7 gives
					// /usr/include/python2.7_d, and python3-dbg reporting 3.6 gives
					// /usr/include/python3.6d.
					result.VerifiedIncludeDirectory = "/usr/include/python" + m.Groups[1].Value;
					if (System.IO.Path.GetFileNameWithoutExtension(executableName).EndsWith("-dbg"))
					{
						if (m.Groups[1].Value[0] == '2')
							result.VerifiedIncludeDirectory += "_d";
						else
							result.VerifiedIncludeDirectory += "d";
					}

					if (tgt.IsLocal)
					{
						// Locally, the path is appended to the toolchain location and tried as is,
						// then with an "m" suffix (python3.6m). If neither holds Python.h, the
						// result is null.
						if (!tgt.PathExists(toolchainLocation + result.VerifiedIncludeDirectory + "\\Python.h"))
						{
							if (!tgt.PathExists(toolchainLocation + result.VerifiedIncludeDirectory + "m\\Python.h"))
								result.VerifiedIncludeDirectory = null;
							else
								result.VerifiedIncludeDirectory += "m";
						}
					}
					else
					{
						if (!tgt.PathExists(result.VerifiedIncludeDirectory + "/Python.h"))
							result.VerifiedIncludeDirectory = CheckAlternateDirectories(tgt, result.VerifiedIncludeDirectory, d => d + "m", d => d.Replace("/usr/", "/usr/local/"));

						if (result.VerifiedIncludeDirectory != null)
						{
							// If the directory is a symlink, a relative target is resolved against
							// its parent. For example, python3.6m under /usr/include/python3.6
							// becomes /usr/include/python3.6m. The target replaces the path only
							// if it also contains Python.h.
							var link = tgt.ExecuteFirstLine("readlink", result.VerifiedIncludeDirectory, null, null, -1, true);
							if (!string.IsNullOrEmpty(link))
							{
								if (link[0] != '/')
									link = PathHelper.GetDirectoryName(result.VerifiedIncludeDirectory) + "/" + link;
								if (tgt.PathExists(link + "/Python.h"))
									result.VerifiedIncludeDirectory = link;
							}
						}
					}

					p.ReportTaskCompletion(result.VerifiedIncludeDirectory != null);

					// When the task is aborted, the gdb connection is disposed; exceptions raised
					// there are swallowed. The handler is removed in finally, so it cannot fire
					// once the check is over.
					ThreadStart abortAction = null;
					IConnection cmd = null;

					if (!tgt.IsLocal)
						try
						{
							abortAction = () =>
							{
								try
								{
									cmd.TryOpen();
									cmd.Dispose();
								}
								catch
								{
								}
							};
							p.Aborted += abortAction;
							using (var session = new DebuggerSession(new VisualGDBProjectHelpers.GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile()))
							{
								session.RawOutputReceived += (s, d, l, ll, t, o) => p.AppendLogLine(ll);
								cmd = tgt.StartSession(session, new CommandLineAction() { Command = "gdb", Arguments = "--interpreter mi " + executableName }, CommandFlags.EnableTerminalEmulation | CommandFlags.DisableCharacterEchoing);
								session.AttachTransport(cmd, false);
								// Symbols count as present only if main resolves to an address
								// that maps to a valid source line. An exception leaves
								// SymbolsVerified null.
								result.SymbolsVerified = session.TryGetSymbolAddress("main", out var bpid) && session.GetLineForAddress(bpid).IsValid;
								session.Shutdown();
							}
						}
						catch
						{
						}
						finally
						{
							p.Aborted -= abortAction;
						}

					p.ReportTaskCompletion(result.SymbolsVerified == true);
					return result;
				}, "Detecting Python settings", 300, "Checking Python version","Detecting include directory","Checking Python symbols");
			}

			/// <summary>
			/// Tries transform1, then transform2, then both, and returns the first directory
			/// containing Python.h, or null. With the transforms passed in, /usr/include/python3.6
			/// is tried as python3.6m, then /usr/local/include/python3.6, then
			/// /usr/local/include/python3.6m.
			/// </summary>
			static string CheckAlternateDirectories(TargetController tgt, string dir, Func<string, string> transform1, Func<string, string> transform2)
			{
				if (tgt.PathExists(transform1(dir) + "/Python.h"))
					return transform1(dir);
				if (tgt.PathExists(transform2(dir) + "/Python.h"))
					return transform2(dir);
				if (tgt.PathExists(transform2(transform1(dir)) + "/Python.h"))
					return transform2(transform1(dir));

				return null;
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				// Only advancing does work, and only without a cache. Going back, or advancing
				// again with unchanged inputs, reuses the cached settings.
				if (commitMode == PageBase.CommitMode.Advance && _WizardSettings == null)
				{
					string directory;
					// An include directory typed in by the user skips all detection and package
					// checks.
					if (!string.IsNullOrEmpty(IncludeDirectory))
						directory = IncludeDirectory;
					else
					{
						using (var tgt = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_PythonHost, AccessFlags8.None, null))
						{
							var result = CheckPython(tgt, PythonExe, _Toolchain.Location, _Toolchain.Environment);
							// Only an explicit false counts as missing symbols; null (not checked)
							// does not.
							if (result.VerifiedIncludeDirectory == null || result.SymbolsVerified == false)
							{
								var missing = new List<LinuxPackage>();
								if (result.VerifiedIncludeDirectory == null)
									missing.Add(result.Version[0] == '3' ? Python3Headers : Python2Headers);
								if (result.SymbolsVerified == false)
									missing.Add(result.Version[0] == '3' ? Python3Symbols : Python2Symbols);

								if (MessageDialogs.AskWarning("The following packages are missing on {0}:\r\n\t{1}\r\nDo you want to install them automatically?", _PythonHost?.HostName, string.Join("\r\n\t", missing.Select(p => p.UserFriendlyName))))
								{
									var installed = new PackageInstaller(_PythonHost, HostHelpers.AppServices.HostConnectionFactory).InstallPackagesInteractive(missing, null);
									// Detection runs again after the installer, even if nothing
									// was installed, so the checks below see the current state.
									result = CheckPython(tgt, PythonExe, _Toolchain.Location, _Toolchain.Environment);
									// Resynchronization is offered only when at least one package
									// was installed and the build happens on Windows.
									if (installed > 0 && _BuildOnWindows && MessageDialogs.AskYesNo("Do you want to re-synchronize sysroot in your toolchain to reflect the newly installed files?"))
									{
										string path = SysrootSynchronizationWindow.ComputeSysrootPath(_Toolchain, false, true);
										SysrootSynchronizationWindow.Run(path, _PythonHost, "/", false);
									}
								}
							}

							// Missing headers stop the advance through an exception, while missing
							// symbols only produce a warning.
							if (result.VerifiedIncludeDirectory == null)
								throw new Exception("Cannot detect include directory for your Python version. Please specify it manually.");
							
							if (result.SymbolsVerified == false && MessageDialogs.AskWarning("Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?"))
								Process.Start("http://help.example/support/pythonsymbols");

							directory = result.VerifiedIncludeDirectory;
						}
					}

					_WizardSettings = new PythonWizardSettings()
					{
						PythonExecutable = PythonExe,
						PythonIncludeDir = directory,
						StepAndBreakpointSupport = CppAndPython,
					};
				}

				base.CommitPage(commitMode);
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// A new executable or include directory drops the cache so the next advance
				// detects again. CppAndPython needs no detection, so it is copied straight into
				// the cache.
				if (name == nameof(PythonExe) || name == nameof(IncludeDirectory))
					_WizardSettings = null;
				else if (name == nameof(CppAndPython) && _WizardSettings != null)
					_WizardSettings.StepAndBreakpointSupport = CppAndPython;
			}

			internal void MapPath(MapPathEventArgs e)
			{
				// When the host settings are not valid, backslashes become forward slashes, so
				// C:\py\include becomes C:/py/include.
				if (!RemoteHostSettings.IsValid(_PythonHost))
					e.Path = e.Path?.Replace('\\', '/');
			}

			public bool CppAndPython { get => _CppAndPython; set {_CppAndPython = value; OnPropertyChanged(nameof(CppAndPython)); } }
			public string IncludeDirectory { get => _IncludeDirectory; set {_IncludeDirectory = value; OnPropertyChanged(nameof(IncludeDirectory)); } }
			public string PythonExe { get => _PythonExe; set {_PythonExe = value; OnPropertyChanged(nameof(PythonExe)); } }
		}
	}

	/// <summary>
	/// Built by CommitPage. StepAndBreakpointSupport keeps following CppAndPython even while the
	/// settings are cached.
	/// </summary>
	public class PythonWizardSettings
	{
		public string PythonExecutable;
		public string PythonIncludeDir;
		internal bool StepAndBreakpointSupport;
	}
}
