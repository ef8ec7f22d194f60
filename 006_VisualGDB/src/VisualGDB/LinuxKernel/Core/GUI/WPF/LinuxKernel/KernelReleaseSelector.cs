using System.Linq;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;

namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel
{
	/// <summary>
	/// Picks the kernel release a module is built against or a kernel is debugged with; its
	/// controller keeps the machines involved, the releases offered and the chosen one.
	/// </summary>
	public class KernelReleaseSelector : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Where the initial kernel version came from: the saved settings, or detection on the
			/// target machine.
			/// </summary>
			public enum KernelVersionSource
			{
				FromSettings,
				AutoDetected,
			}

			readonly KernelVersion _InitialVersion;
			KernelRelease[] _AvailableReleases;
			KernelRelease _SelectedRelease;

			public ControllerImpl(RemoteHostSettings targetMachine, RemoteHostSettings gdbMachine, KernelVersion initialVersion, string gdbCommand, KernelVersionSource source)
			{
				TargetMachine = targetMachine;
				GDBMachine = gdbMachine;
				GDBCommand = gdbCommand;
				Source = source;
				_InitialVersion = initialVersion;
			}

			public RemoteHostSettings TargetMachine { get; }
			public RemoteHostSettings GDBMachine { get; }
			public string GDBCommand { get; }
			public KernelVersionSource Source { get; }

			/// <summary>
			/// The releases to choose from; the one matching the initial version is selected.
			/// </summary>
			public KernelRelease[] AvailableReleases
			{
				get => _AvailableReleases;
				set
				{
					_AvailableReleases = value;
					OnPropertyChanged(nameof(AvailableReleases));
					if (_SelectedRelease == null || value?.Contains(_SelectedRelease) != true)
						SelectedRelease = value?.FirstOrDefault(r => r.Version.Equals(_InitialVersion));
				}
			}

			public KernelRelease SelectedRelease
			{
				get => _SelectedRelease;
				set
				{
					_SelectedRelease = value;
					OnPropertyChanged(nameof(SelectedRelease));
					OnPropertyChanged(nameof(KernelVersion));
				}
			}

			/// <summary>
			/// The version of the selected release, or the initial version while none is selected.
			/// </summary>
			public KernelVersion KernelVersion => _SelectedRelease?.Version ?? _InitialVersion;
		}
	}
}
