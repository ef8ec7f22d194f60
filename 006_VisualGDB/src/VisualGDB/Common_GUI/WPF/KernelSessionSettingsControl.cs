/*
 * Edits Linux kernel debug session settings through a WPF control whose bindable Settings value is
 * mirrored by a nested controller with one flat property per UI field. Changes flow both ways:
 * assigning Settings from outside unpacks it into the controller, and any change to a controller
 * property rebuilds a new settings object and writes it back. A shared re-entrancy counter stops
 * each direction from echoing into the other. The controller can also open a module picker and
 * dump /proc/kallsyms from the deployment target to a local file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using VisualGDB.GUI.WPF;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class KernelSessionSettingsControl : UserControl, INotifyPropertyChanged
	{
		#region Dependency properties
		/// <summary>
		/// Defaults to null; a null reaching the controller's Settings setter becomes a default
		/// settings object, so the fields show defaults instead of failing.
		/// </summary>
		public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(LinuxKernelSessionSettings), typeof(KernelSessionSettingsControl), new PropertyMetadata(null));
		public static readonly DependencyProperty ProjectContextProviderProperty = DependencyProperty.Register("ProjectContextProvider", typeof(IProjectContextSource), typeof(KernelSessionSettingsControl));

		public LinuxKernelSessionSettings Settings
		{
			get { return (LinuxKernelSessionSettings)GetValue(SettingsProperty); }
			set { SetValue(SettingsProperty, value); }
		}

		internal IProjectContextSource ProjectContextProvider
		{
			get { return (IProjectContextSource)GetValue(ProjectContextProviderProperty); }
			set { SetValue(ProjectContextProviderProperty, value); }
		}

		/// <summary>
		/// Both events are called on demand, by the module list editor and by the kallsyms dump;
		/// with no handler, the editor does nothing and the dump logs an unknown target.
		/// </summary>
		public event Func<InTreeKernelModule[]> ProvideKernelModuleList;
		public event Func<RemoteHostSettings> ProvideDeployTarget;
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Non-zero while settings are being copied in either direction. Because OnPropertyChanged
		/// and UpdateSettings both skip their work while it is set, writing Settings from
		/// UpdateSettings does not reload the controller, and loading the controller does not write
		/// back once per field.
		/// </summary>
		int _UpdateInProgress;

		public KernelSessionSettingsControl()
		{
			InitializeComponent();
			Controller = new ControllerImpl(this);
			// Looks up the project context source by resource key, so it follows whatever resource
			// of that name is in scope; UpdateDump uses it to find the project folder.
			SetResourceReference(ProjectContextProviderProperty, "DravidorProjectContextProvider");
		}

		public ControllerImpl Controller
		{
			get { return _Controller; }
			set
			{
				_Controller = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Controller"));
			}
		} ControllerImpl _Controller;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Controller is still null while InitializeComponent runs, so values set then are not
			// pushed. Later outside changes are unpacked into the controller; each field it sets
			// calls UpdateSettings, which returns at once because the counter is raised.
			if (e.Property == SettingsProperty && Controller != null && _UpdateInProgress == 0)
			{
				try
				{
					_UpdateInProgress++;
					Controller.Settings = e.NewValue as LinuxKernelSessionSettings;
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
		}

		public void UpdateSettings()
		{
			if (_UpdateInProgress > 0)
				return;

			try
			{
				_UpdateInProgress++;
				LinuxKernelSessionSettings settings = Controller?.Settings;
				// Rebuilds settings from the controller and assigns Settings only when the
				// comparer built from the current binding reports a different value, so an edit
				// that changes nothing does not reassign Settings.
				if (!new BindingValueComparer(GetBindingExpression(SettingsProperty), null).ValueEquals(settings))
					Settings = settings;
			}
			finally
			{
				_UpdateInProgress--;
			}
		}

		/// <summary>
		/// Holds a UI-facing copy of every setting as plain bool and string properties for binding;
		/// each setter raises change notification and then asks the owning control to publish a
		/// rebuilt settings object.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			#region Public UI properties
			KernelSessionSettingsControl _Control;
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// The explicit list is shown only for selective loading: LoadInTreeModuleSymbols true
			/// with LoadAllInTreeModules false gives Visible, and every other combination gives
			/// Collapsed.
			/// </summary>
			public Visibility ExplicitModuleListVisibility
			{
				get
				{
					if (!LoadInTreeModuleSymbols || LoadAllInTreeModules)
						return Visibility.Collapsed;
					return Visibility.Visible;
				}
			}

			public bool UseKallsymsDump
			{
				get { return _UseKallsymsDump; }
				set
				{
					_UseKallsymsDump = value;
					OnSettingsPropertyChanged("UseKallsymsDump");
				}
			} bool _UseKallsymsDump;

			public string KallsymsDumpFile
			{
				get { return _KallsymsDumpFile; }
				set
				{
					_KallsymsDumpFile = value;
					OnSettingsPropertyChanged("KallsymsDumpFile");
				}
			} string _KallsymsDumpFile;

			public bool ListModules
			{
				get { return _ListModules; }
				set
				{
					_ListModules = value;
					OnSettingsPropertyChanged("ListModules");
				}
			} bool _ListModules;

			public bool HookLoadFunctions
			{
				get { return _HookLoadFunctions; }
				set
				{
					_HookLoadFunctions = value;
					OnSettingsPropertyChanged("HookLoadFunctions");
				}
			} bool _HookLoadFunctions;

			public string MainModuleArgs
			{
				get { return _MainModuleArgs; }
				set
				{
					_MainModuleArgs = value;
					OnSettingsPropertyChanged("MainModuleArgs");
				}
			} string _MainModuleArgs;

			public bool HookPrintk
			{
				get { return _HookPrintk; }
				set
				{
					_HookPrintk = value;
					OnSettingsPropertyChanged("HookPrintk");
				}
			} bool _HookPrintk;

			public bool BuildModuleHelper
			{
				get { return _BuildModuleHelper; }
				set
				{
					_BuildModuleHelper = value;
					OnSettingsPropertyChanged("BuildModuleHelper");
				}
			} bool _BuildModuleHelper;

			public bool DebugHangingSystem
			{
				get { return _DebugHangingSystem; }
				set
				{
					_DebugHangingSystem = value;
					OnSettingsPropertyChanged("DebugHangingSystem");
				}
			} bool _DebugHangingSystem;

			public bool DetectKernelLoadOffset
			{
				get { return _DetectKernelLoadOffset; }
				set
				{
					_DetectKernelLoadOffset = value;
					OnSettingsPropertyChanged("DetectKernelLoadOffset");
				}
			} bool _DetectKernelLoadOffset;

			public bool LoadMainModuleSymbols
			{
				get { return _LoadMainModuleSymbols; }
				set
				{
					_LoadMainModuleSymbols = value;
					OnSettingsPropertyChanged("LoadMainModuleSymbols");
				}
			} bool _LoadMainModuleSymbols;

			public bool LoadInTreeModuleSymbols
			{
				get { return _LoadInTreeModuleSymbols; }
				set
				{
					_LoadInTreeModuleSymbols = value;
					OnSettingsPropertyChanged("LoadInTreeModuleSymbols");
					// Visibility depends on this flag, so its notification is raised as well;
					// LoadAllInTreeModules does the same.
					OnSettingsPropertyChanged("ExplicitModuleListVisibility");
				}
			} bool _LoadInTreeModuleSymbols;	

			public bool LoadAllInTreeModules
			{
				get { return _LoadAllInTreeModules; }
				set
				{
					_LoadAllInTreeModules = value;
					OnSettingsPropertyChanged("LoadAllInTreeModules");
					OnSettingsPropertyChanged("ExplicitModuleListVisibility");
				}
			} bool _LoadAllInTreeModules;

			public string ModuleList
			{
				get { return _ModuleList; }
				set
				{
					_ModuleList = value;
					OnSettingsPropertyChanged("ModuleList");
				}
			} string _ModuleList;

			public string ExtraSymbolFiles
			{
				get { return _ExtraSymbolFiles; }
				set
				{
					_ExtraSymbolFiles = value;
					OnSettingsPropertyChanged("ExtraSymbolFiles");
				}
			} string _ExtraSymbolFiles;

			/// <summary>
			/// Values with no UI field, kept so they survive a load and rebuild of the settings
			/// unchanged; they are written directly and raise no notifications.
			/// </summary>
			HiddenSettings _HiddenSettings;

			struct HiddenSettings
			{
				public bool DelayedSymbolLoadingWorkaround, StopOnModuleEvents;
			}
			#endregion

			#region Constructors and service functions
			public ControllerImpl(KernelSessionSettingsControl kernelSessionSettingsControl)
			{
				_Control = kernelSessionSettingsControl;
			}

			/// <summary>
			/// Every settable UI property goes through here, whereas OnPropertyChanged alone only
			/// notifies without republishing settings.
			/// </summary>
			private void OnSettingsPropertyChanged(string name)
			{
				OnPropertyChanged(name);
				_Control.UpdateSettings();
			}

			public void OnPropertyChanged(string name)
			{
				var ev = PropertyChanged;
				ev?.Invoke(this, new PropertyChangedEventArgs(name));
			}
			#endregion
			#region Settings properties
			public LinuxKernelSessionSettings Settings
			{
				get
				{
					// ExistingKallsymsDump is filled only when UseKallsymsDump is on, so clearing
					// the box drops the path from the result while the field keeps it.
					return new LinuxKernelSessionSettings()
					{
						EnumerateModulesOnStart = ListModules,
						DetectModuleLoadEvents = HookLoadFunctions,
						HookPrintk = HookPrintk,
						EnableDebugHelper = BuildModuleHelper,
						DebugHangingMachine = DebugHangingSystem,
						SymbolSettings = SymbolSettings,
						DetectKernelLoadOffset = DetectKernelLoadOffset,
						ExistingKallsymsDump = UseKallsymsDump ? KallsymsDumpFile : null,
						DelayedSymbolLoadingWorkaround = _HiddenSettings.DelayedSymbolLoadingWorkaround,
						StopOnModuleEvents = _HiddenSettings.StopOnModuleEvents,
						ModuleLoadArgs = MainModuleArgs,
					};
				}
				set
				{
					if (value == null)
						value = new LinuxKernelSessionSettings();

					ListModules = value.EnumerateModulesOnStart;
					HookLoadFunctions = value.DetectModuleLoadEvents;
					HookPrintk = value.HookPrintk;
					SymbolSettings = value.SymbolSettings;
					BuildModuleHelper = value.EnableDebugHelper;
					DebugHangingSystem = value.DebugHangingMachine;
					DetectKernelLoadOffset = value.DetectKernelLoadOffset;
					MainModuleArgs = value.ModuleLoadArgs;
					_HiddenSettings.DelayedSymbolLoadingWorkaround = value.DelayedSymbolLoadingWorkaround;
					_HiddenSettings.StopOnModuleEvents = value.StopOnModuleEvents;

					// An empty or missing dump path only clears UseKallsymsDump and leaves
					// KallsymsDumpFile as it was, so the earlier path is still there if the box is
					// ticked again.
					if (string.IsNullOrEmpty(value.ExistingKallsymsDump))
						UseKallsymsDump = false;
					else
					{
						UseKallsymsDump = true;
						KallsymsDumpFile = value.ExistingKallsymsDump;
					}
				}
			}

			/// <summary>
			/// Lists are held in the UI as semicolon-joined text: "a.ko;b.ko" splits into two
			/// entries and joins back into the same text, and a null field gives a null array.
			/// </summary>
			public LinuxKernelSymbolSettings SymbolSettings
			{
				get
				{
					LinuxKernelSymbolSettings ss = new LinuxKernelSymbolSettings();
					ss.AutoLoadSymbolsForMainModule = LoadMainModuleSymbols;
					ss.AdditionalModuleSymbolFiles = ExtraSymbolFiles?.Split(';');
					ss.EnabledInTreeModules = ModuleList?.Split(';');

					// Two checkboxes encode three modes: unchecked gives LoadNone, checked with
					// load-all gives LoadAll, and checked without it gives LoadSelected.
					if (LoadInTreeModuleSymbols)
					{
						if (LoadAllInTreeModules)
							ss.InTreeModuleMode = LinuxKernelSymbolLoadMode.LoadAll;
						else
							ss.InTreeModuleMode = LinuxKernelSymbolLoadMode.LoadSelected;
					}
					else
						ss.InTreeModuleMode = LinuxKernelSymbolLoadMode.LoadNone;
					return ss;
				}
				set
				{
					if (value == null)
						value = new LinuxKernelSymbolSettings();

					LoadMainModuleSymbols = value.AutoLoadSymbolsForMainModule;
					ExtraSymbolFiles = value.AdditionalModuleSymbolFiles == null ? null : string.Join(";", value.AdditionalModuleSymbolFiles);
					ModuleList = value.EnabledInTreeModules == null ? null : string.Join(";", value.EnabledInTreeModules);
					// Reverse of the getter's mapping: LoadNone gives false/false, LoadAll
					// true/true and LoadSelected true/false, so a round trip keeps the mode.
					LoadInTreeModuleSymbols = (LinuxKernelSymbolLoadMode.LoadNone != value.InTreeModuleMode);
					LoadAllInTreeModules = (value.InTreeModuleMode == LinuxKernelSymbolLoadMode.LoadAll);
				}
			}
			#endregion

			/// <summary>
			/// Opens a checklist of the supplied modules, pre-checked from the editor's current
			/// semicolon-separated text. Only OK replaces the text, and no checked values give an
			/// empty string; cancel leaves it unchanged.
			/// </summary>
			internal void EditModuleList(InTreeKernelModule[] modules, BasicListEditor.EditListEventArgs e)
			{
				ModuleListModel w = new ModuleListModel(e.Text?.Split(';'), modules);
				if (w.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					e.Text = string.Join(";", w.CheckedValues ?? new string[0]);
			}

			/// <summary>
			/// Copies the target's /proc/kallsyms into the local file named by KallsymsDumpFile;
			/// failures, including a missing target or a failed capture, are logged rather than
			/// thrown to the caller.
			/// </summary>
			public void UpdateDump()
			{
				try
				{
					var ev = _Control.ProvideDeployTarget;
					var st = ev?.Invoke();
					if (st == null)
						throw new System.Exception("Unknown deployment target");

					string dir = null;
					// A failure to get the project context is ignored: dir stays null, and the
					// file name is then used as given or chosen in a save dialog.
					try
					{
						dir = _Control.ProjectContextProvider?.GetMostRecentProjectContext()?.ProjectFolder;
					}
					catch
					{
					}

					// With no file name yet, a known project folder makes it default to
					// kallsyms.txt inside that folder; otherwise the user picks a file, and
					// cancelling ends the dump with nothing written.
					if (string.IsNullOrEmpty(KallsymsDumpFile))
					{
						if (dir != null)
							KallsymsDumpFile = "kallsyms.txt";
						else
						{
							Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
							if (dlg.ShowDialog() == true)
								KallsymsDumpFile = dlg.FileName;
							else
								return;
						}
					}

					string fileName = KallsymsDumpFile;
					// Path.Combine returns the second part unchanged when it is rooted, so an
					// absolute path from the dialog stays as it is and a relative name lands in
					// the project folder.
					if (dir != null)
						fileName = System.IO.Path.Combine(dir, fileName);

					using (TargetController exec = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(st))
					{
						int exitCode;
						// Runs cat on the target and captures its output as lines; a null list is
						// treated as a failed capture.
						List<string> details = exec.ExecuteCapture(out exitCode, "cat", "/proc/kallsyms", null, null, -1, true, CommandFlags.DisableProcessing, null);
						if (details == null)
							throw new System.Exception("Failed to dump kallsyms");

						System.IO.File.WriteAllLines(fileName, details.ToArray());
						ErrorReporter.LogInfo("Kallsyms dumped to " + fileName + ".\nNote that if your kernel uses KASLR, the addresses will expire after restart and will need to be re-fetched.");
					}
				}
				catch (System.Exception ex)
				{
					ErrorReporter.LogException(ex);
				}
			}
		}

		/// <summary>
		/// Supplies the module list to the list editor; if no handler provides a list, or the list
		/// is null, the edit request is left untouched.
		/// </summary>
		private void BasicListEditor_EditValue(object sender, BasicListEditor.EditListEventArgs e)
		{
			try
			{
				InTreeKernelModule[] modules = ProvideKernelModuleList?.Invoke();
				if (modules != null)
					Controller.EditModuleList(modules, e);
			}
			catch (Exception ex)
			{
				ErrorReporter.LogException(ex);
			}
		}

		private void UpdateDump_Click(object sender, RoutedEventArgs e)
		{
			Controller.UpdateDump();
		}
	}
}
