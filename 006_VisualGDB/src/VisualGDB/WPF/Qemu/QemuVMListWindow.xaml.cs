/*
 * Shows a dialog that lists the QEMU virtual machines known to a provider and lets the user
 * create, import, edit, delete, start, control and inspect them and manage their snapshots. The
 * window's click and key handlers pass the work to its ControllerImpl, mostly through
 * MessageDialogs.TryInvoke or a try/catch that reports errors. ControllerImpl wraps each known VM
 * in a VMWrapper and re-reads the registry every 500 ms on the window's dispatcher. Each VMWrapper
 * lazily builds SnapshotWrapper objects for the VM's snapshots, and both lists can be narrowed by
 * case-insensitive name filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Qemu;
using VisualGDB.Common_GUI;
using VirtualMachineController.Interfaces;
using VisualGDB.Common_GUI.WPF;
using System.IO;
using System.Windows.Threading;
using System.Windows.Input;
using VisualGDB.Backend;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Qemu
{
	internal partial class QemuVMListWindow : Window
	{
		public QemuVMListWindow(Parameters parameters)
		{
			// The controller is assigned before InitializeComponent, so it already exists while
			// the XAML is loaded.
			Controller = new ControllerImpl(parameters, Dispatcher);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.QemuVMList, WindowLocationKeys.Default);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Blocks until the dialog closes. The optional VM name preselects that entry in the list.
		/// </summary>
		public static void Run(QemuVirtualMachineProvider mgr, string selectedVMName)
		{
			HostHelpers.ShowWindowDialog(new QemuVMListWindow(new Parameters { Manager = mgr, SelectedVMName = selectedVMName }));
		}

		void AddNewVM_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke (Controller.AddNewVM, true);
		}

		void ImportVM_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke (Controller.ImportVM, true); 
		}

		void ConfigureGlobalSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The list is refreshed only when the settings window returns true.
				if (GlobalVMSettingsWindow.Run (new IVirtualMachineEngine[] { Controller.VMManager.VmRegistry }))
					Controller.RefreshVMs ();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException (ex);
			}
		}

		void InstallQemu_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PackageDownloader.QemuInstaller.Instance.Install (null);
				// Refreshing after the install re-checks the tool directory, so QemuMissing can
				// clear without waiting for the timer.
				Controller.RefreshVMs ();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException (ex);
			}
		}

		void StartVM_Click(object sender, RoutedEventArgs e)
		{
			// The target VM comes from the DataContext of the clicked element, not from the
			// current selection, so per-row buttons act on their own row.
			MessageDialogs.TryInvoke(() => Controller.ControlVM((sender as FrameworkElement).DataContext as ControllerImpl.VMWrapper, ControllerImpl.VMAction.Start), false);
		}

		void StopVM_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.ControlVM((sender as FrameworkElement).DataContext as ControllerImpl.VMWrapper, ControllerImpl.VMAction.Stop), false);
		}

		void PauseVM_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke (() => Controller.ControlVM((sender as FrameworkElement).DataContext as ControllerImpl.VMWrapper, ControllerImpl.VMAction.Pause), false);
		}

		void EditVM_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke (() => Controller.EditVM(Controller.SelectedVM), false);
		}

		void RemoveVM_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.DeleteVM ((sender as FrameworkElement).DataContext as ControllerImpl.VMWrapper), false);
		}

		void OpenMonitor_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Both failure cases throw, so they reach the user through HandleException as
				// ordinary error messages.
				var vm = (Controller?.SelectedVM ?? throw new Exception("Invalid VM"));
				if (!VirtualMachineStateExtensions.IsActive(vm.VM))
					throw new Exception("The VM is not running");

				QemuVMConsoleWindow.Run(vm.VM);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		void OpenTerminal_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke (() => Controller.OpenTerminal (Controller?.SelectedVM), false);
		}

		void TakeSnapshot_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke (() => Controller.SelectedVM.TakeSnapshot (Resources["NewSnapshotForm"] as ControlTemplate), false);
		}

		void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicking in the snapshot list acts on the selected snapshot of the selected
			// VM. The null-conditionals make a click with nothing selected do nothing.
			MessageDialogs.TryInvoke(() => Controller.SelectedVM?.SelectedSnapshot?.Restore (), false);
		}

		void RestoreSnapshot_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => ((sender as FrameworkElement).DataContext as ControllerImpl.SnapshotWrapper)?.Restore(), false);
		}

		void DeleteSnapshot_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => ((sender as FrameworkElement).DataContext as ControllerImpl.SnapshotWrapper)?.Delete (), false);
		}

		private void ListView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
				MessageDialogs.TryInvoke (() => Controller?.SelectedVM?.SelectedSnapshot?.Delete (), false);
		}

		private void ListBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				// The selection is read before the lambda is built, so the call uses the VM that
				// was selected when the key was pressed.
				var vm = Controller.SelectedVM;
				MessageDialogs.TryInvoke (() => Controller.DeleteVM (vm), false);
			}
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var vm = Controller.SelectedVM;
			if (vm != null)
				MessageDialogs.TryInvoke (() => Controller.OnVMDoubleClicked (vm), false);
		}

		private void ShowAccelerationHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.QemuAcceleration);
		}

		void ViewLog_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.OpenVMLog(Controller?.SelectedVM), false);
		}

		void ActivateWindow_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.OpenVMWindow(Controller?.SelectedVM), false);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public enum VMAction
			{
				Start,
				Stop,
				Pause,
			}

			public readonly QemuVirtualMachineProvider VMManager;
			private readonly DispatcherTimer _Timer;
			bool _QemuMissing;
			VMWrapper[] _VMs;
			string _VMFilter;
			VMWrapper _SelectedVM;
			
			public ControllerImpl(Parameters parameters, Dispatcher dispatcher)
			{
				VMManager = parameters.Manager;
				// The timer fires every 500 ms on the window's dispatcher and calls RefreshVMs, so
				// the VM states in the list update while the dialog is open. The field keeps a
				// reference to the timer.
				_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, delegate { RefreshVMs(); }, dispatcher);
				RefreshVMs();
				// The preselected name is compared with ==, so it must match exactly. If no VM
				// matches, SelectedVM becomes null.
				if(parameters.SelectedVMName != null)
					SelectedVM = _VMs?.FirstOrDefault(vm => vm.Name == parameters.SelectedVMName);

				try
				{
					// This is computed once at construction. If probing the acceleration settings
					// throws, the warning is shown rather than hidden.
					ShowAccelerationWarning = !AccelerationSettings.IsAccelerationAvailable && !AccelerationSettings.HasEnabledAcceleration;
				}
				catch
				{
					ShowAccelerationWarning = true;
				}
			}

			/// <summary>
			/// Runs both from the timer and after every change made through this window. Errors are
			/// logged instead of thrown, so a failing registry does not break the timer loop or the
			/// calling command.
			/// </summary>
			public void RefreshVMs()
			{
				try
				{
					QemuMissing = VMManager.VmRegistry.ToolDirectory == null;
					// VMs are sorted by name, ignoring case; for example "beta" and "Alpha" become
					// Alpha, beta. A null registry list is treated as empty.
					var vms = VMManager.VmRegistry.KnownVMs?.OrderBy(v => v.Name, StringComparer.InvariantCultureIgnoreCase)?.ToArray() ?? new IKnownVirtualMachine[0];
					// The wrappers are rebuilt only when the sorted set of known VMs changes.
					// Otherwise the existing wrappers, with their selection, filter, cached
					// snapshots and pending-start flag, survive each 500 ms tick.
					if (_VMs == null || vms.Length != _VMs.Length || !vms.SequenceEqual(_VMs.Select(v => v.KnownVM)))
					{
						_VMs = vms.ArraySelect(v => new VMWrapper(v));
						OnPropertyChanged(nameof(FilteredVMs));
					}

					// Every tick re-raises State on each wrapper and lets it report a start that
					// failed.
					foreach (var vm in _VMs)
						vm.Refresh(true);
				}
				catch (Exception ex)
				{
					Logger.Default.LogException(ex, "failed to refresh Qemu VMs");
				}
			}

			public bool QemuMissing
			{
				get { return _QemuMissing; }
				private set { _QemuMissing = value; OnPropertyChanged(nameof(QemuMissing)); }
			}

			public bool ShowAccelerationWarning { get; }

			public string VMFilter
			{
				get {return _VMFilter; }
				set { _VMFilter = value; OnPropertyChanged(nameof(VMFilter)); OnPropertyChanged(nameof(FilteredVMs)); }
			}

			/// <summary>
			/// Re-evaluated on each read. The VMFilter setter and a rebuilt VM list raise its
			/// change notification.
			/// </summary>
			public IEnumerable<VMWrapper> FilteredVMs => _VMs?.Where(vm => vm.MatchesFilter(_VMFilter));

			public VMWrapper SelectedVM
			{
				get {return _SelectedVM; }
				set { _SelectedVM = value; OnPropertyChanged(nameof(SelectedVM)); }
			}

			public string ProductName => "VisualKernel";

			public void AddNewVM()
			{
				VMManager.CreateVm();
				RefreshVMs();
			}

			public void ImportVM()
			{
				VMManager.ImportVm();
				RefreshVMs();
			}

			public void ControlVM(VMWrapper vm, VMAction action)
			{
				if (vm == null)
					throw new ArgumentNullException(nameof(vm));

				vm.Control(action);
			}

			public void EditVM(VMWrapper vm)
			{
				if (vm == null)
					throw new ArgumentNullException(nameof(vm));

				VMManager.EditVmSettings(vm.VM);
			}

			public void DeleteVM(VMWrapper vm)
			{
				VMManager.Remove(vm.VM.Name);
				RefreshVMs();
			}

			public void OpenTerminal(VMWrapper vm)
			{
				// A null wrapper, VM or name throws "Invalid VM" before anything is launched.
				HostHelpers.SharedChannel.Launch("QEMU", vm?.VM?.Name ?? throw new Exception("Invalid VM"));
			}

			public void OnVMDoubleClicked(VMWrapper vm)
			{
				// Going through Control for an inactive VM sets the pending-start flag, so a
				// failed start is reported on a later refresh.
				if (!VirtualMachineStateExtensions.IsActive(vm.VM))
					vm.Control(VMAction.Start);
				else
					VMManager.FocusWindow(vm.VM);
			}

			public void OpenVMLog(VMWrapper vm)
			{
				VMManager.OpenLogFile(vm.VM);
			}

			public void OpenVMWindow(VMWrapper vm)
			{
				VMManager.FocusWindow(vm.VM);
			}

			public class SnapshotWrapper : NotifyPropertyChangedImpl
			{
				VMWrapper _VMWrapper;
				public readonly QemuSnapshot Snapshot;

				public SnapshotWrapper(VMWrapper vMWrapper, QemuSnapshot s)
				{
					_VMWrapper = vMWrapper;
					Snapshot = s;
				}

				public string Name => Snapshot.Name;
				public string Description => Snapshot.Description;
				/// <summary>
				/// Zero-padded year-month-day with a 24-hour clock.
				/// </summary>
				public string Timestamp => Snapshot.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
				public bool IsOffline => Snapshot.IsOffline;

				public override string ToString()
				{
					return Snapshot.Name;
				}

				public void Restore()
				{
					var s = Snapshot;
					if (!MessageDialogs.AskYesNo($"Do you want to restore the '{s.Name}' snapshot? All changes to the VM state since that snapshot will be lost."))
						return;

					_VMWrapper.VM.DeleteSnapshot (s);
					if (s.IsOffline && MessageDialogs.AskYesNo($"The '{s.Name}' snapshot has been restored. Do you want to start the VM now?"))
						_VMWrapper.VM.Begin ();
				}

				public void Delete()
				{
					if(MessageDialogs.AskYesNo($"Do you want to delete the '{Snapshot.Name}' snapshot?"))
						_VMWrapper.VM.RestoreSnapshot (Snapshot);
					_VMWrapper.UpdateSnapshotList();
				}

				/// <summary>
				/// An empty or null filter matches everything. Otherwise the filter is a
				/// case-insensitive substring test, and a null name is treated as empty.
				/// </summary>
				public bool MatchesFilter(string filter)
				{
					if (string.IsNullOrEmpty(filter))
						return true;
					return (Snapshot.Name ?? "").IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1;
				}
			}

			public class VMWrapper : NotifyPropertyChangedImpl
			{
				public readonly IQemuSnapshotManager VM;
				public readonly IKnownVirtualMachine KnownVM;
				SnapshotWrapper[] _CachedSnapshots;
				/// <summary>
				/// The snapshot list is fetched from the VM on first read and cached. Later reads
				/// only re-apply the Filter to the cached wrappers.
				/// </summary>
				public IEnumerable<SnapshotWrapper> Snapshots
				{
					get
					{
						if (_CachedSnapshots == null)
							UpdateSnapshotList();

						return _CachedSnapshots?.Where(s => s.MatchesFilter(_Filter));
					}
				}

				public SnapshotWrapper SelectedSnapshot
				{
					get { return _SelectedSnapshot; }
					set { _SelectedSnapshot = value; OnPropertyChanged(nameof(SelectedSnapshot)); }
				}

				SnapshotWrapper _SelectedSnapshot;
				string _Filter;
				public VMWrapper(IKnownVirtualMachine vm)
				{
					KnownVM = vm;
					// If Open returns something that is not an IQemuSnapshotManager, VM is null.
					// MatchesFilter then hides this wrapper from FilteredVMs.
					VM = vm?.Open() as IQemuSnapshotManager;
				}

				public string Name => VM.Name;
				public string Summary => VM.Description;
				public VirtualMachineState State => VM.State;
				public override string ToString()
				{
					return Name;
				}

				public string Filter { get { return _Filter; } set { _Filter = value; OnPropertyChanged(nameof(Filter)); OnPropertyChanged(nameof(Snapshots)); } }

				/// <summary>
				/// Set when a start is requested and cleared once the VM leaves the Starting state.
				/// </summary>
				bool _StartPending;

				/// <summary>
				/// RefreshVMs passes true on each tick. For example, after a start request the flag
				/// stays set while the state is Starting. On the first refresh with another state
				/// it is cleared, and if that state is Failed the log file's lines are shown once.
				/// </summary>
				public void Refresh(bool showPendingErrors)
				{
					OnPropertyChanged(nameof(State));
					if(showPendingErrors && _StartPending)
					{
						if(VM.State != VirtualMachineState.Starting)
						{
							_StartPending = false;
							if (VM.State == VirtualMachineState.Failed)
							{
								MessageDialogs.ShowErrorWithDetails($"Failed to start {VM.Name}.\r\nSee the log file for more details.", File.ReadAllLines(VM.LogFilePath));
							}
						}
					}
				}

				public void Control(VMAction action)
				{
					switch (action)
					{
						case VMAction.Start:
							VM.Begin();
							_StartPending = true;
							// Passing false only raises State here, because the VM has just been
							// asked to start and may not report Starting yet.
							Refresh(false);
							break;
						case VMAction.Stop:
							VM.Start();
							break;
						case VMAction.Pause:
							VM.End();
							break;
					}
				}

				public void TakeSnapshot(ControlTemplate formTemplate)
				{
					var ctl = new NewSnapshotController(VM);
					// If the form is cancelled, nothing is created. The controller's Validate
					// rejects an empty name or one that an existing snapshot already uses.
					if (!GenericOKCancelWindow.Run(ctl, formTemplate, 800))
						return;

					var newna = VM.CreateSnapshot (ctl.Name, ctl.Description);
					// The list is rebuilt so that the new snapshot appears and is selected,
					// matched by its Tag.
					UpdateSnapshotList(newna);
					MessageDialogs.ShowInfo($"Successfully created the '{ctl.Name}' snapshot.");
				}

				public void UpdateSnapshotList(QemuSnapshot selectedSnapshot = default(QemuSnapshot))
				{
					_CachedSnapshots = VM.Snapshots.ArraySelect(s => new SnapshotWrapper(this, s));
					OnPropertyChanged(nameof(Snapshots));
					// The new selection is the first cached snapshot whose Tag equals the given
					// snapshot's Tag, or null if none does.
					SelectedSnapshot = _CachedSnapshots?.FirstOrDefault(s => s.Snapshot.Tag == selectedSnapshot.Tag);
				}

				public bool MatchesFilter(string filter)
				{
					if (VM == null)
						return false;
					if (string.IsNullOrEmpty(filter))
						return true;
					return Name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1;
				}

				private class NewSnapshotController : NotifyPropertyChangedImpl, IOKCancelContent
				{
					readonly IQemuSnapshotManager _VM;
					string _Name;
					string _Description;
					public string VMName => _VM.Name;

					public NewSnapshotController(IQemuSnapshotManager vm)
					{
						_VM = vm;
					}
					public string Name
					{
						get { return _Name; }
						set { _Name = value; OnPropertyChanged(nameof(Name)); }
					}

					public string Description
					{
						get { return _Description; }
						set { _Description = value; OnPropertyChanged(nameof(Description)); }
					}
					public string WindowTitle => "New Snapshot...";
					
					public void Validate()
					{
						if (string.IsNullOrEmpty(Name))
							throw new Exception("Please enter the snapshot name");

						// When no snapshot matches, FirstOrDefault gives the default snapshot
						// value, whose Name is expected to be null, so only a real match fails the
						// check.
						var existing = _VM.Snapshots.FirstOrDefault(s => s.Name == Name);
						if (existing.Name != null)
							throw new Exception($"The '{Name}' snapshot already exists");
					}
				}
			}
		}

		/// <summary>
		/// Carries the provider and the optional name of the VM to preselect into the window's
		/// constructor.
		/// </summary>
		public struct Parameters
		{
			public QemuVirtualMachineProvider Manager;
			public string SelectedVMName;
		}
	}
}
