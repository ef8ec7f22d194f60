/*
 * Lets the user start a kernel debug session from saved quick-debug presets. The nested
 * ControllerImpl is the data context. It loads all presets, and selecting one copies its fields
 * into bindable properties, while the Preset property builds a new preset back from those
 * properties. Changing the GDB or target machine recreates the kernel release selector and, for
 * the GDB machine, pushes a new debug context to every connection editor. The release selector is
 * not recreated while a preset is being applied. OK is cancelled with a message when validation
 * fails; the window's event handlers just forward to the controller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.GUI.WPF;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;
using VisualGDB.WPF.Wizards.Linux.Kernel;
using VisualGDB.Common_GUI.WPF;
using AlviVia;
using VisualGDB.LinuxKernel.Subsystems;
using GDBController;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using GDBSettings = VisualGDBProjectHelpers.GDBSettings;

namespace VisualGDB.WPF.LinuxKernel
{
	public partial class KernelQuickDebugWindow : System.Windows.Window, IThemedSettingsGroupBoxHost
	{
		public KernelQuickDebugWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			// The controller gets the window because applying a preset, already in its
			// constructor, writes the file system accessor into this window's Resources.
			this.DataContext = Controller = new KernelQuickDebugWindow.ControllerImpl(this);
		}

		public KernelQuickDebugWindow.ControllerImpl Controller { get; }


		private void OKCancelBar_OKClicked(object sender, VisualGDB.Common_GUI.WPF.OKCancelBar.CancellableEventArgs e)
		{
			Controller.HandleOK(e);
		}

		private void AdvancedComboBox_CustomDeleteHandler(object obj)
		{
			Controller.RemovePreset(obj as LinuxKernelQuickDebugPreset);
		}

		private void AddNewPreset_Click(object sender, RoutedEventArgs e)
		{
			Controller.AddNewPreset(false);
		}

		private void ClonePreset_Click(object sender, RoutedEventArgs e)
		{
			Controller.AddNewPreset(true);
		}

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.CrossCompilerController.MapPath(e);
		}

		private void EditAdvancedSettings_Click(object sender, RoutedEventArgs e)
		{
			Controller.EditAdvancedSettings();
		}

		/// <summary>
		/// The session settings control gets its deploy target from the controller's current
		/// TargetMachine.
		/// </summary>
		private RemoteHostSettings KernelSessionSettingsControl_ProvideDeployTarget()
		{
			return Controller.TargetMachine;
		}

		public class ControllerImpl : System.ComponentModel.INotifyPropertyChanged
		{
			/// <summary>
			/// One instance is kept for the controller's lifetime; applying a preset only replaces
			/// its Settings.
			/// </summary>
			public CrossCompilerSettingsController CrossCompilerController { get; } = new CrossCompilerSettingsController();
			public ControllerImpl(KernelQuickDebugWindow kernelQuickDebugWindow)
			{
				_Window = kernelQuickDebugWindow;

				var ctx = HostHelpers.AppServices.ProjectRegistry;
				// Any session on the project registry is ended before presets load; a null
				// registry is skipped.
				ctx?.OnSessionEnded();

				AllPresets = new System.Collections.ObjectModel.ObservableCollection<LinuxKernelQuickDebugPreset>();
				foreach (var p in LinuxKernelQuickDebugPreset.Manager.LoadAll())
					AllPresets.Add(p);

				// The first loaded preset is selected. With none, a blank preset is applied and
				// its name is made editable, since applying locks it.
				if (AllPresets.Count > 0)
					SelectedPreset = AllPresets[0];
				else
				{
					ApplySelectedPreset(new LinuxKernelQuickDebugPreset());
					CanEditPresetName = true;
				}
			}

			public System.Collections.ObjectModel.ObservableCollection<LinuxKernelQuickDebugPreset> AllPresets { get; }

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}

			/// <summary>
			/// Null presets are ignored. _PresetLoadInProgress stays raised for the whole copy, so
			/// the machine setters do not replace the release selector with an auto-detected one;
			/// the selector is then built once from the preset's stored version. The finally block
			/// restores the counter even if a step throws.
			/// </summary>
			void ApplySelectedPreset(LinuxKernelQuickDebugPreset preset)
			{
				if (preset == null)
					return;
				try
				{
					_PresetLoadInProgress++;
					CanEditPresetName = false;
					// New editors are made for each preset before GDBMachine is set, so they get its
					// debug context before their settings. When several accept the connection
					// settings, the last one that matches stays selected.
					AllDebugConnectionEditors = VisualGDB.WPF.Wizards.Linux.Kernel.LinuxKernelDebugSettingsPage.CreateSettingsEditors();
					GDBMachine = preset.BuildHost;
					TargetMachine = preset.KernelDebugHost;
					foreach (var e in AllDebugConnectionEditors)
						if (e.IsSupported(preset.KernelConnection))
						{
							e.Settings = preset.KernelConnection;
							DebugConnectionEditor = e;
						}
					SessionSettings = preset.SessionSettings ?? new LinuxKernelSessionSettings();
					AdvancedGDBSettings = preset.AdditionalGDBSettings ?? new GDBSettings();
					CrossCompilerController.Settings = preset.CrossCompilationSettings;
					CustomGDB = preset.GDBCommandTemplate;
					KernelReleaseController = new KernelReleaseSelector.ControllerImpl(TargetMachine, GDBMachine, preset.KernelVersion, CustomGDB?.Command, VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.KernelReleaseSelector.ControllerImpl.KernelVersionSource.FromSettings);
					AdditionalStartupCommands = preset.AdditionalStartupCommands.GDBPreStartupCommands;
					PresetName = preset.Name;
					UseSudo = preset.RunWithSudo;
					TracedModuleNames = preset.TracedModuleNames;
				}
				finally
				{
					_PresetLoadInProgress--;
				}
			}

			/// <summary>
			/// A fresh preset is built on each read, so changes to it do not flow back into the
			/// controller. A missing version, session settings or GDB settings fall back to empty
			/// objects, and KernelConnection is null when no editor is selected.
			/// </summary>
			public LinuxKernelQuickDebugPreset Preset => new LinuxKernelQuickDebugPreset
			{
				Name = PresetName,
				BuildHost = GDBMachine,
				KernelDebugHost = TargetMachine,
				KernelConnection = DebugConnectionEditor?.Settings,
				KernelVersion = KernelReleaseController?.SelectedRelease?.Version ?? new KernelVersion(),
				GDBCommandTemplate = CustomGDB,
				CrossCompilationSettings = CrossCompilerController?.Settings,
				AdditionalStartupCommands = new VisualGDBProjectHelpers.GDBStartup { GDBPreStartupCommands = _AdditionalStartupCommands },
				RunWithSudo = UseSudo,
				SessionSettings = SessionSettings ?? new LinuxKernelSessionSettings(),
				AdditionalGDBSettings = AdvancedGDBSettings ?? new GDBSettings(),
				TracedModuleNames = TracedModuleNames,
			};

			public LinuxKernelQuickDebugPreset SelectedPreset
			{
				get { return _SelectedPreset; }
				set
				{
					// Assigning the same preset again still reapplies it, overwriting any unsaved
					// edits in the form.
					_SelectedPreset = value;
					OnPropertyChanged(nameof(SelectedPreset));
					ApplySelectedPreset(value);
				}
			}

			public RemoteHostSettings TargetMachine
			{
				get => _TargetMachine;
				set
				{
					// Equal hosts return early, so no notification is raised and the current
					// release selector is kept.
					if (RemoteHostSettings.AreEqual(_TargetMachine, value))
						return;
					_TargetMachine = value;
					OnPropertyChanged(nameof(TargetMachine));
					UpdateKernelReleaseController();
				}
			}

			public RemoteHostSettings GDBMachine
			{
				get { return _GDBMachine; }
				set
				{
					// Unlike TargetMachine, notifications and editor contexts are refreshed even
					// for an equal host; only the release selector waits for a real change.
					var machineChanged = RemoteHostSettings.AreEqual(_GDBMachine, value) == false;
					_GDBMachine = value;
					OnPropertyChanged(nameof(GDBMachine));
					OnPropertyChanged(nameof(IsRemoteBuild));
					OnPropertyChanged(nameof(UserName));
					if (machineChanged)
						UpdateKernelReleaseController();
					// A valid host puts a remote file system accessor under the default accessor
					// key in the window's resources; otherwise that entry is set to null.
					if (RemoteHostSettings.IsValid(value))
						_Window.Resources[ModelTransformerKeys.DefaultFSAccessor] = new RemoteFSAccessor(value);
					else
						_Window.Resources[ModelTransformerKeys.DefaultFSAccessor] = null;
					// Editors are null until the first preset is applied; applying a preset creates
					// them before setting GDBMachine.
					if (AllDebugConnectionEditors != null)
						foreach (var e in AllDebugConnectionEditors)
							e.SetDebugContext(new KernelDebugContext
							{
								GDBHost = value,
							});
				}
			}

			/// <summary>
			/// Returns the home directory reported for GDBMachine by the host connection factory;
			/// it is re-notified each time GDBMachine is set.
			/// </summary>
			public string UserName
			{
				get
				{
					return HostHelpers.AppServices.HostConnectionFactory.GetHomeDirectory(GDBMachine);
				}
			}

			public bool UseSudo
			{
				get => _UseSudo;
				set { _UseSudo = value; OnPropertyChanged(nameof(UseSudo)); }
			}

			public bool IsRemoteBuild => RemoteHostSettings.IsValid(GDBMachine);

			void UpdateKernelReleaseController()
			{
				// Skipped while a preset is applied; otherwise the selector restarts with an empty
				// version and the auto-detected source.
				if (_PresetLoadInProgress == 0)
					KernelReleaseController = new KernelReleaseSelector.ControllerImpl(TargetMachine, GDBMachine, new KernelVersion(), CustomGDB?.Command, VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.KernelReleaseSelector.ControllerImpl.KernelVersionSource.AutoDetected);
			}

			public CommandLineAction CustomGDB
			{
				get => _CustomGDB;
				set { _CustomGDB = value; OnPropertyChanged(nameof(CustomGDB)); }
			}

			public IKernelConnectionSettingsControl[] AllDebugConnectionEditors
			{
				get => _AllDebugConnectionEditors;
				set { _AllDebugConnectionEditors = value; OnPropertyChanged(nameof(AllDebugConnectionEditors)); }
			}

			/// <summary>
			/// Holds the last editor that accepted the applied preset's connection settings; Preset
			/// and HandleOK read their settings through it.
			/// </summary>
			public IKernelConnectionSettingsControl DebugConnectionEditor
			{
				get => _DebugConnectionEditor;
				set { _DebugConnectionEditor = value; OnPropertyChanged(nameof(DebugConnectionEditor)); }
			}

			public bool SavePreset
			{
				get => _SavePreset;
				set { _SavePreset = value; OnPropertyChanged(nameof(SavePreset)); }
			}

			public string PresetName
			{
				get => _PresetName;
				set { _PresetName = value; OnPropertyChanged(nameof(PresetName)); }
			}

			public string[] TracedModuleNames
			{
				get => _TracedModuleNames;
				set { _TracedModuleNames = value; OnPropertyChanged(nameof(TracedModuleNames)); }
			}

			public LinuxKernelSessionSettings SessionSettings
			{
				get => _SessionSettings;
				set
				{
					_SessionSettings = value;
					OnPropertyChanged(nameof(SessionSettings));
				}
			}

			public GDBSettings AdvancedGDBSettings
			{
				get => _AdvancedGDBSettings;
				set
				{
					_AdvancedGDBSettings = value;
					OnPropertyChanged(nameof(AdvancedGDBSettings));
				}
			}

			public bool CanEditPresetName
			{
				get => _CanEditPresetName;
				set
				{
					_CanEditPresetName = value;
					OnPropertyChanged(nameof(CanEditPresetName));
				}
			}

			public KernelReleaseSelector.ControllerImpl KernelReleaseController
			{
				get => _KernelReleaseController;
				set
				{
					_KernelReleaseController = value;
					OnPropertyChanged(nameof(KernelReleaseController));
				}
			}

			public string[] AdditionalStartupCommands
			{
				get => _AdditionalStartupCommands;
				set
				{
					_AdditionalStartupCommands = value;
					OnPropertyChanged(nameof(AdditionalStartupCommands));
					OnPropertyChanged(nameof(AdditionalCommands));
					OnPropertyChanged(nameof(AdditionalStartupCommandsSummary));
				}
			}

			/// <summary>
			/// Joins the commands with CRLF for editing. Setting splits on CR or LF and drops empty
			/// lines, so "a\r\n\r\nb" becomes two commands, and null becomes an empty array.
			/// </summary>
			public string AdditionalCommands
			{
				get => _AdditionalStartupCommands == null ? null : string.Join("\r\n", _AdditionalStartupCommands);
				set => AdditionalStartupCommands = (value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			}

			/// <summary>
			/// For example, three commands give "(3 commands)", while null or an empty array gives
			/// "(none defined)".
			/// </summary>
			public string AdditionalStartupCommandsSummary
			{
				get
				{
					if (_AdditionalStartupCommands == null || _AdditionalStartupCommands.Length == 0)
						return "(none defined)";
					if (_AdditionalStartupCommands.Length == 1)
						return "(1 command)";
					return $"({_AdditionalStartupCommands.Length} commands)";
				}
			}

			/// <summary>
			/// A clone copies the current form through Preset; in both cases the name is cleared.
			/// Presets with a null name are removed from the list before the new one is added and
			/// selected. The name is made editable afterwards because applying the preset locks it.
			/// </summary>
			internal void AddNewPreset(bool cloneCurrent)
			{
				var newPreset = cloneCurrent ? Preset : new LinuxKernelQuickDebugPreset();
				newPreset.Name = null;
				for (int i = 0; i < AllPresets.Count; i++)
					if (AllPresets[i].Name == null)
						AllPresets.RemoveAt(i);
				AllPresets.Add(newPreset);
				SelectedPreset = newPreset;
				CanEditPresetName = true;
			}

			/// <summary>
			/// Checks run in order, and the first failure is shown and sets e.Cancel, which keeps
			/// the window open. A non-null message from the editor's own validation is shown
			/// unchanged. When every check passes, e.Cancel is left as it was.
			/// </summary>
			internal void HandleOK(OKCancelBar.CancellableEventArgs e)
			{
				try
				{
					// Comparing with != true also rejects a missing selected release.
					if (KernelReleaseController.SelectedRelease?.Version.IsValid != true)
						throw new Exception("Please select the kernel version to debug");
					if (DebugConnectionEditor?.Settings == null)
						throw new Exception("Please select a debug connection type");
					var error = DebugConnectionEditor.CheckInputsAndReturnErrorIfAny();
					if (error != null)
						throw new Exception(error);
					if (!RemoteHostSettings.IsValid(TargetMachine))
						throw new Exception("Please select a machine to debug");
					if (SavePreset && string.IsNullOrEmpty(PresetName))
						throw new Exception("Please enter the name for the new preset");
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
					e.Cancel = true;
				}
			}

			internal void RemovePreset(LinuxKernelQuickDebugPreset preset)
			{
				if (preset == null)
					return;
				// The file is deleted before the list entry is removed, so if deletion throws, the
				// preset stays listed and the error is shown.
				if (MessageDialogs.AskYesNo("Delete " + preset + "?", new object[0]))
				{
					try
					{
						System.IO.File.Delete(preset.FileName);
						AllPresets.Remove(preset);
					}
					catch (Exception ex)
					{
						MessageDialogs.HandleException(ex);
					}
				}
			}

			internal void EditAdvancedSettings()
			{
				var wnd = new GdbSettingsForm();
				// Without stored settings, the dialog starts from defaults with
				// StepIntoNewInstanceEntry set to null; its result is kept only when the dialog
				// returns OK.
				wnd.GdbSettings = AdvancedGDBSettings ?? new GDBSettings
				{
					StepIntoNewInstanceEntry = null,
				};
				wnd.VerboseOutput = true;
				if (wnd.ShowModal() == System.Windows.Forms.DialogResult.OK)
				{
					AdvancedGDBSettings = wnd.GdbSettings;
				}
			}


			private KernelQuickDebugWindow _Window;
			/// <summary>
			/// Above zero only while ApplySelectedPreset is running; read by
			/// UpdateKernelReleaseController.
			/// </summary>
			int _PresetLoadInProgress;

			LinuxKernelQuickDebugPreset _SelectedPreset;

			RemoteHostSettings _TargetMachine;
			RemoteHostSettings _GDBMachine;
			/// <summary>
			/// SavePreset starts as true, so HandleOK requires a preset name unless it is set to
			/// false.
			/// </summary>
			bool _UseSudo, _SavePreset = true;
			CommandLineAction _CustomGDB;
			IKernelConnectionSettingsControl[] _AllDebugConnectionEditors;
			IKernelConnectionSettingsControl _DebugConnectionEditor;
			string _PresetName;
			string[] _TracedModuleNames;
			LinuxKernelSessionSettings _SessionSettings;
			GDBSettings _AdvancedGDBSettings;
			bool _CanEditPresetName;
			KernelReleaseSelector.ControllerImpl _KernelReleaseController;
			string[] _AdditionalStartupCommands;
		}
	}
}
