using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.LinuxKernel.Subsystems;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// Edits the cross-compilation settings of a kernel module build: the target architecture,
	/// the compiler prefix and the environment setup script run before make.
	/// </summary>
	public class CrossCompilerSettingsController : NotifyPropertyChangedImpl
	{
		string _Architecture, _Prefix, _EnvironmentSetupFile;

		public string Architecture
		{
			get => _Architecture;
			set { _Architecture = value; OnPropertyChanged(nameof(Architecture)); OnPropertyChanged(nameof(Settings)); }
		}

		public string Prefix
		{
			get => _Prefix;
			set { _Prefix = value; OnPropertyChanged(nameof(Prefix)); OnPropertyChanged(nameof(Settings)); }
		}

		public string EnvironmentSetupFile
		{
			get => _EnvironmentSetupFile;
			set { _EnvironmentSetupFile = value; OnPropertyChanged(nameof(EnvironmentSetupFile)); OnPropertyChanged(nameof(Settings)); }
		}

		/// <summary>
		/// The edited settings; null when none of them is set (the kernel is built natively).
		/// </summary>
		public LinuxKernelCrossCompilationSettings Settings
		{
			get
			{
				if (string.IsNullOrEmpty(_Architecture) && string.IsNullOrEmpty(_Prefix) && string.IsNullOrEmpty(_EnvironmentSetupFile))
					return null;
				return new LinuxKernelCrossCompilationSettings { Architecture = _Architecture, Prefix = _Prefix, EnvironmentSetupFile = _EnvironmentSetupFile };
			}
			set
			{
				Architecture = value?.Architecture;
				Prefix = value?.Prefix;
				EnvironmentSetupFile = value?.EnvironmentSetupFile;
			}
		}

		/// <summary>
		/// The setup file is a path on the Linux build machine, so a browsed path is stored with
		/// forward slashes.
		/// </summary>
		public void MapPath(MapPathEventArgs e)
		{
			if (e.Direction == PathMapDirection.BrowseToTextBox && e.Path != null)
				e.Path = e.Path.Replace('\\', '/');
		}
	}
}
