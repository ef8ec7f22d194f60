/*
 * Provides a WPF settings page for a debug method where the user gives the GDB command line, an
 * optional stub program, a startup delay, a target selection command and how the session starts.
 * FullCustomMethodControl builds a ControllerImpl and makes it its DataContext, so the XAML edits
 * the controller's properties. Each setter raises PropertyChanged, which the controller forwards
 * as SettingsChanged. Configuration converts the whole state to and from a flat dictionary of
 * com.visualgdb.dbgfallback.* keys; the GDB executable path is not in that dictionary and comes
 * only from the MCU's toolchain at construction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Interaction logic for FullCustomMethodControl.xaml
	/// </summary>
	internal partial class FullCustomMethodControl : UserControl
	{
		public ControllerImpl Controller;
		public FullCustomMethodControl(BSPEngine.LoadedBSP.ConfiguredMCU mcu)
		{
			InitializeComponent();
			// The same controller instance is both the public Controller field and the binding
			// source, so code reading Controller sees exactly what the XAML edits.
			this.DataContext = Controller = new ControllerImpl(this, mcu);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl, IConfiguratorControl, BSPEngine.ICustomBSPConfigurator2
		{
			private string _GDBPath;
			private ZalmeZa.Commands.CommandLineAction _GDBCommand;
			private ZalmeZa.Commands.CommandLineAction _StubCommand;
			private bool _HasStartupDelay;
			private int _StartupDelay;
			private string _TargetSelectionCommand;
			private string _WarningText;
			private SessionStartMode _SessionStartMode;

			/// <summary>
			/// The hosting WPF control; the Windows Forms Control property always returns null
			/// because this configurator has only a WPF surface.
			/// </summary>
			public System.Windows.FrameworkElement WPFControl { get; }

			public System.Windows.Forms.Control Control { get { return null; } }

			public event EventHandler SettingsChanged;

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// Every property change, WarningText included, also signals SettingsChanged;
				// setting GDBCommand therefore raises it twice, once for WarningText and once for
				// GDBCommand.
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			public ControllerImpl(System.Windows.FrameworkElement control, BSPEngine.LoadedBSP.ConfiguredMCU mcu)
			{
				WPFControl = control;
				// Without an MCU, BSP or toolchain every field keeps its default and GDBCommand
				// stays null; the Configuration getter substitutes an empty action in that case.
				if (mcu?.BSP?.Toolchain != null)
				{
					var def = ToolchainDefinitionExtensions.ToToolchainDefinition(mcu.BSP.Toolchain, false);
					_GDBPath = def?.GDB ?? "";
					// Assigned through the property rather than the field so the MI-mode warning
					// is computed; the default arguments already contain '--interpreter mi', so
					// WarningText starts as null.
					GDBCommand = new ZalmeZa.Commands.CommandLineAction { Command = _GDBPath, Arguments = "--interpreter mi $(TargetPath)" };
				}
			}

			public Dictionary<string, string> Configuration
			{
				get
				{
					Dictionary<string, string> ret = new Dictionary<string, string>();
					var gdb = GDBCommand ?? new ZalmeZa.Commands.CommandLineAction();
					ret["com.visualgdb.dbgfallback.GDBArgs"] = gdb.Arguments;
					ret["com.visualgdb.dbgfallback.GDBDir"] = gdb.WorkingDirectory;
					ret["com.visualgdb.dbgfallback.GDBEnv"] = gdb.Environment?.ToString() ?? "";

					var stub = StubCommand ?? new ZalmeZa.Commands.CommandLineAction();
					// An empty stub command writes null for all four stub keys, which the setter
					// reads back as no stub.
					if (string.IsNullOrEmpty(stub.Command))
					{
						ret["com.visualgdb.dbgfallback.GDBStubEXE"]  = null;
						ret["com.visualgdb.dbgfallback.GDBStubArgs"] = null;
						ret["com.visualgdb.dbgfallback.GDBStubDir"]  = null;
						ret["com.visualgdb.dbgfallback.GDBStubEnv"]  = null;
					}
					else
					{
						ret["com.visualgdb.dbgfallback.GDBStubEXE"]	 = stub.Command;
						ret["com.visualgdb.dbgfallback.GDBStubArgs"] = stub.Arguments;
						ret["com.visualgdb.dbgfallback.GDBStubDir"]	 = stub.WorkingDirectory;
						ret["com.visualgdb.dbgfallback.GDBStubEnv"]	 = stub.Environment?.ToString() ?? "";
					}

					// A disabled delay is stored as "0" and the setter treats 0 as disabled, so
					// HasStartupDelay=false round-trips, and true with 500 becomes "500" and back.
					if (HasStartupDelay)
						ret["com.visualgdb.dbgfallback.GDBStubStartupDelay"] = StartupDelay.ToString();
					else
						ret["com.visualgdb.dbgfallback.GDBStubStartupDelay"] = "0";

					ret["com.visualgdb.dbgfallback.TargetSelectCmd"] = TargetSelectionCommand;

					// NoAutoStart maps to an empty start command, which the setter turns back into
					// NoAutoStart.
					if (SessionStartMode == SessionStartMode.UsingRun)
						ret["com.visualgdb.dbgfallback.DebugStartCmd"] = "-exec-run";
					else if (SessionStartMode == SessionStartMode.UsingContinue)
						ret["com.visualgdb.dbgfallback.DebugStartCmd"] = "-exec-continue";
					else
						ret["com.visualgdb.dbgfallback.DebugStartCmd"] = "";

					return ret;
				}
				set
				{
					// A null or empty dictionary leaves all current settings untouched.
					if (value == null || value.Count == 0)
						return;
					var stub = new ZalmeZa.Commands.CommandLineAction();
					value.TryGetValue("com.visualgdb.dbgfallback.GDBStubEXE", out stub.Command);
					value.TryGetValue("com.visualgdb.dbgfallback.GDBStubArgs", out stub.Arguments);
					value.TryGetValue("com.visualgdb.dbgfallback.GDBStubDir", out stub.WorkingDirectory);
					string env;
					if (value.TryGetValue("com.visualgdb.dbgfallback.GDBStubEnv", out env))
						stub.Environment = ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(env);

					if (string.IsNullOrEmpty(stub.Command))
						stub = null;
					StubCommand = stub;

					string delayStr;
					int delay;
					// A missing key, non-numeric text or 0 each disable the delay; StartupDelay
					// then keeps its previous value.
					if (!value.TryGetValue("com.visualgdb.dbgfallback.GDBStubStartupDelay", out delayStr) || !int.TryParse(delayStr, out delay) || delay == 0)
						HasStartupDelay = false;
					else
					{
						HasStartupDelay = true;
						StartupDelay = delay;
					}

					var gdb = new ZalmeZa.Commands.CommandLineAction();
					// The executable always comes from the toolchain path captured in the
					// constructor, because the dictionary carries only GDB's arguments, directory
					// and environment.
					gdb.Command = _GDBPath;
					value.TryGetValue("com.visualgdb.dbgfallback.GDBArgs", out gdb.Arguments);
					value.TryGetValue("com.visualgdb.dbgfallback.GDBDir", out gdb.WorkingDirectory);
					if (value.TryGetValue("com.visualgdb.dbgfallback.GDBEnv", out env))
						gdb.Environment = ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(env);
					GDBCommand = gdb;

					if (!value.TryGetValue("com.visualgdb.dbgfallback.TargetSelectCmd", out delayStr) || string.IsNullOrEmpty(delayStr))
						TargetSelectionCommand = "";
					else
						TargetSelectionCommand = delayStr;

					// A missing key leaves delayStr null, and an unrecognized value matches none
					// of the branches, so in both cases SessionStartMode keeps its current value.
					value.TryGetValue("com.visualgdb.dbgfallback.DebugStartCmd", out delayStr);
					if (delayStr == "-exec-run")
						SessionStartMode = SessionStartMode.UsingRun;
					else if (delayStr == "-exec-continue")
						SessionStartMode = SessionStartMode.UsingContinue;
					else if (delayStr == "")
						SessionStartMode = SessionStartMode.NoAutoStart;
				}
			}

			public ZalmeZa.Commands.CommandLineAction GDBCommand
			{
				get
				{
					return _GDBCommand;
				}
				set
				{
					_GDBCommand = value;
					if (value.Arguments?.Contains("--interpreter mi") != true) //Operator precedence can be counter intuitive
						WarningText = "GDB arguments should typically contain '--interpreter mi' to enable MI mode";
					else
						WarningText = null;

					OnPropertyChanged("GDBCommand");

				}
			}
			public ZalmeZa.Commands.CommandLineAction StubCommand
			{
				get
				{
					return _StubCommand;
				}
				set
				{
					_StubCommand = value;
					OnPropertyChanged("StubCommand");
				}
			}
			public bool HasStartupDelay
			{
				get
				{
					return _HasStartupDelay;
				}
				set
				{
					_HasStartupDelay = value;
					OnPropertyChanged("HasStartupDelay");
				}
			}

			public int StartupDelay
			{
				get
				{
					return _StartupDelay;
				}
				set
				{
					_StartupDelay = value;
					OnPropertyChanged("StartupDelay");
				}
			}

			public string TargetSelectionCommand
			{
				get
				{
					return _TargetSelectionCommand;
				}
				set
				{
					_TargetSelectionCommand = value;
					OnPropertyChanged("TargetSelectionCommand");
				}
			}

			public string WarningText
			{
				get
				{
					return _WarningText;
				}
				set
				{
					_WarningText = value;
					OnPropertyChanged("WarningText");
				}
			}

			public SessionStartMode SessionStartMode
			{
				get
				{
					return _SessionStartMode;
				}
				set
				{
					_SessionStartMode = value;
					OnPropertyChanged("SessionStartMode");
				}
			}
		}
	}
}
