using System;
using System.IO;
using System.Windows;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Picks the local gdb that the IDE's Attach to Process dialog uses (the GDB port picker): a
	/// Cygwin or MinGW installation, or a gdb executable, and whether the attached process keeps
	/// running. Controller.PortID is the port name the local GDB port parses ("cygwin://DIR",
	/// "mingw://DIR" or the executable's full path, with ",nostop" when the process is not to be
	/// stopped).
	/// </summary>
	partial class PortPickerWindow
	{
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public PortPickerWindow()
		{
			InitializeComponent();
		}

		public enum PortKind
		{
			Cygwin,
			MinGW,
			GDBExecutable,
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			PortKind _Kind = PortKind.Cygwin;
			string _Path;
			bool _DoNotStop;

			public PortKind Kind
			{
				get => _Kind;
				set
				{
					_Kind = value;
					OnPropertyChanged(nameof(Kind));
					OnPropertyChanged(nameof(IsCygwin));
					OnPropertyChanged(nameof(IsMinGW));
					OnPropertyChanged(nameof(IsGDBExecutable));
				}
			}

			public bool IsCygwin { get => _Kind == PortKind.Cygwin; set { if (value) Kind = PortKind.Cygwin; } }
			public bool IsMinGW { get => _Kind == PortKind.MinGW; set { if (value) Kind = PortKind.MinGW; } }
			public bool IsGDBExecutable { get => _Kind == PortKind.GDBExecutable; set { if (value) Kind = PortKind.GDBExecutable; } }

			/// <summary>The installation directory (Cygwin, MinGW) or the gdb executable's full path.</summary>
			public string Path
			{
				get => _Path;
				set { _Path = value; OnPropertyChanged(nameof(Path)); }
			}

			public bool DoNotStop
			{
				get => _DoNotStop;
				set { _DoNotStop = value; OnPropertyChanged(nameof(DoNotStop)); }
			}

			/// <summary>Why the current choice cannot be used, or null when it can.</summary>
			public string Validate()
			{
				string path = _Path?.Trim();
				if (string.IsNullOrEmpty(path))
					return "Please specify the " + (_Kind == PortKind.GDBExecutable ? "GDB executable." : "installation directory.");
				if (_Kind == PortKind.GDBExecutable)
				{
					// The port name of a plain executable is recognized by its drive prefix (X:\).
					if (path.Length < 4 || path[1] != ':' || path[2] != '\\' || !path.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
						return "Please specify the full path of the GDB executable (e.g. C:\\tools\\bin\\gdb.exe).";
					if (!File.Exists(path))
						return path + " does not exist.";
				}
				else if (!Directory.Exists(path))
					return path + " does not exist.";
				return null;
			}

			/// <summary>The port name for the choice; null while the choice is not valid.</summary>
			public string PortID
			{
				get
				{
					if (Validate() != null)
						return null;
					string path = _Path.Trim();
					string suffix = _DoNotStop ? ",nostop" : "";
					switch (_Kind)
					{
						case PortKind.Cygwin:
							return "cygwin://" + path + suffix;
						case PortKind.MinGW:
							return "mingw://" + path + suffix;
						default:
							return path + suffix;
					}
				}
			}
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			if (Controller.Kind == PortKind.GDBExecutable)
			{
				var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "GDB executable|gdb*.exe|All executables|*.exe", FileName = Controller.Path ?? "" };
				if (dlg.ShowDialog(this) == true)
					Controller.Path = dlg.FileName;
			}
			else
			{
				using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Controller.Path ?? "", Description = "Select the " + Controller.Kind + " installation directory" })
					if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						Controller.Path = dlg.SelectedPath;
			}
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			string error = Controller.Validate();
			if (error != null)
			{
				MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Error);
				e.Cancel = true;
			}
		}
	}
}
