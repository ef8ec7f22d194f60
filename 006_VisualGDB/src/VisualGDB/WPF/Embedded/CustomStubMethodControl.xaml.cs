using System;
using System.Collections.Generic;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Settings of the built-in "Custom GDB Stub" debug method: the stub command, the port gdb
	/// connects to, the delay after starting the stub, the FLASH erase command and whether the
	/// program is loaded into FLASH.
	/// </summary>
	internal partial class CustomStubMethodControl : UserControl
	{
		/// <summary>The controller is also the DataContext, so XAML bindings and callers share it.</summary>
		public ControllerImpl Controller;

		public CustomStubMethodControl()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		/// <summary>
		/// Maps the fields to and from the flat "com.visualgdb.dbgfallback.*" settings the method's
		/// startup commands expand; every property change raises SettingsChanged.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl, IConfiguratorControl, BSPEngine.ICustomBSPConfigurator2
		{
			const string Prefix = "com.visualgdb.dbgfallback.";
			/// <summary>The port the stub listens on unless the settings name another one.</summary>
			public const int DefaultPort = 2000;
			/// <summary>What the Program FLASH setting expands to when it is on.</summary>
			const string ProgramCommand = "load";

			ZalmeZa.Commands.CommandLineAction _StubCommand;
			int _Port = DefaultPort;
			bool _HasStartupDelay;
			int _StartupDelay;
			string _EraseCommand;
			bool _ProgramFLASH;

			public ControllerImpl(System.Windows.FrameworkElement control)
			{
				WPFControl = control;
			}

			public System.Windows.FrameworkElement WPFControl { get; }

			public System.Windows.Forms.Control Control => null;

			public event EventHandler SettingsChanged;

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// A stub without an executable is written as null values. A disabled delay is written
			/// as "0", which reads back as no delay.
			/// </summary>
			public Dictionary<string, string> Configuration
			{
				get
				{
					var ret = new Dictionary<string, string>();
					var stub = StubCommand ?? new ZalmeZa.Commands.CommandLineAction();
					bool hasStub = !string.IsNullOrEmpty(stub.Command);
					ret[Prefix + "GDBStubEXE"] = hasStub ? stub.Command : null;
					ret[Prefix + "GDBStubArgs"] = hasStub ? stub.Arguments : null;
					ret[Prefix + "GDBStubDir"] = hasStub ? stub.WorkingDirectory : null;
					ret[Prefix + "GDBStubEnv"] = hasStub ? stub.Environment?.ToString() ?? "" : null;
					ret[Prefix + "GDBStubPort"] = Port.ToString();
					ret[Prefix + "GDBStubStartupDelay"] = HasStartupDelay ? StartupDelay.ToString() : "0";
					ret[Prefix + "GDBStubEraseCmd"] = EraseCommand ?? "";
					ret[Prefix + "GDBStubProgramCmd"] = ProgramFLASH ? ProgramCommand : "";
					return ret;
				}
				set
				{
					// An empty configuration keeps the defaults.
					if (value == null || value.Count == 0)
						return;

					var stub = new ZalmeZa.Commands.CommandLineAction();
					value.TryGetValue(Prefix + "GDBStubEXE", out stub.Command);
					value.TryGetValue(Prefix + "GDBStubArgs", out stub.Arguments);
					value.TryGetValue(Prefix + "GDBStubDir", out stub.WorkingDirectory);
					if (value.TryGetValue(Prefix + "GDBStubEnv", out var env))
						stub.Environment = ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(env);
					StubCommand = string.IsNullOrEmpty(stub.Command) ? null : stub;

					if (value.TryGetValue(Prefix + "GDBStubPort", out var portText) && int.TryParse(portText, out int port) && port > 0 && port <= 65535)
						Port = port;

					if (value.TryGetValue(Prefix + "GDBStubStartupDelay", out var delayText) && int.TryParse(delayText, out int delay) && delay != 0)
					{
						HasStartupDelay = true;
						StartupDelay = delay;
					}
					else
						HasStartupDelay = false;

					if (value.TryGetValue(Prefix + "GDBStubEraseCmd", out var erase))
						EraseCommand = erase;
					if (value.TryGetValue(Prefix + "GDBStubProgramCmd", out var program))
						ProgramFLASH = program == ProgramCommand;
				}
			}

			public ZalmeZa.Commands.CommandLineAction StubCommand
			{
				get => _StubCommand;
				set { _StubCommand = value; OnPropertyChanged(nameof(StubCommand)); }
			}

			public int Port
			{
				get => _Port;
				set { _Port = value; OnPropertyChanged(nameof(Port)); }
			}

			public bool HasStartupDelay
			{
				get => _HasStartupDelay;
				set { _HasStartupDelay = value; OnPropertyChanged(nameof(HasStartupDelay)); }
			}

			public int StartupDelay
			{
				get => _StartupDelay;
				set { _StartupDelay = value; OnPropertyChanged(nameof(StartupDelay)); }
			}

			public string EraseCommand
			{
				get => _EraseCommand;
				set { _EraseCommand = value; OnPropertyChanged(nameof(EraseCommand)); }
			}

			public bool ProgramFLASH
			{
				get => _ProgramFLASH;
				set { _ProgramFLASH = value; OnPropertyChanged(nameof(ProgramFLASH)); }
			}
		}
	}
}
