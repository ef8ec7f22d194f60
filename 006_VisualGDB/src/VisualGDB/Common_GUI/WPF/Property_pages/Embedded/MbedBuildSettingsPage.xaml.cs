/*
 * Backs a WPF property page that edits the build settings of an mbed project. The nested
 * controller is the page's data context and moves values between the settings object and bindable
 * properties. ImportSettings fills those properties and either reuses configuration entries from
 * pending changes or starts a background query through the nested loader. ExportSettings writes
 * the properties back and puts configuration entries and edited macros into the host's
 * pending-changes object. A counter held while importing or switching context keeps property
 * changes made by code from being reported as user edits.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.Properties;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	partial class MbedBuildSettingsPage
	{
		/// <summary>
		/// Created together with the page, and also its DataContext, so XAML bindings resolve
		/// against it.
		/// </summary>
		public readonly ControllerImpl Controller;

		public MbedBuildSettingsPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}
		public class ControllerImpl : NotifyPropertyChangedImpl, IWpfHost, IPropertyPage
		{
			private readonly Dispatcher _Dispatcher;
			private int _LoadInProgress = 0;

			/// <summary>
			/// Runs the mbed configuration query on a worker thread and exposes its result, the
			/// target name and a progress or error status for binding.
			/// </summary>
			public class MbedConfigurationLoader : NotifyPropertyChangedImpl
			{
				private MbedConfiguration.ConfigurationEntry[] _Configuration;
				public MbedConfiguration.ConfigurationEntry[] Configuration
				{
					get { return _Configuration; }
					set
					{
						_Configuration = value;
						OnPropertyChanged(nameof(Configuration));
					}
				}

				private string _TargetName;
				public string TargetName
				{
					get { return _TargetName; }
					set
					{
						_TargetName = value;
						OnPropertyChanged(nameof(TargetName));
					}
				}

				private BasicStatusMessage _Status;
				public BasicStatusMessage Status
				{
					get { return _Status; }
					set
					{
						_Status = value;
						OnPropertyChanged(nameof(Status));
					}
				}

				/// <summary>
				/// Cancel event of the newest query. Each new query sets the previous event, so an
				/// older thread that finishes late sees its event set and drops its result.
				/// </summary>
				private ManualResetEvent _Canceled;

				/// <summary>
				/// If cancelEvent is set before the result arrives, the result is discarded and
				/// Status is left as is; an exception is reported in Status only if the query was
				/// not cancelled. A successful load clears Status to null, which removes the
				/// progress message.
				/// </summary>
				private void ThreadBody(MbedConfiguration.MbedConfigurationRequest request, ManualResetEvent cancelEvent)
				{
					try
					{
						Status = new BasicStatusMessage("Querying mbed configuration...", -1);
						var configuration = MbedConfiguration.GetConfiguration(request, cancelEvent);
						if (cancelEvent.WaitOne(0))
							return;
						Configuration = configuration;
						// Entries loaded here are watched by E_PropertyChanged, which raises this
						// loader's own PropertyChanged; the controller turns that into
						// SettingsChanged.
						foreach(var e in Configuration.EnsureNotNull())
							e.PropertyChanged += E_PropertyChanged;
						Status = null;
					}
					catch (Exception ex)
					{
						if (!cancelEvent.WaitOne(0))
							Status = new BasicStatusMessage(ex);
					}
				}

				public event EventHandler PropertyChanged;

				private void E_PropertyChanged(object sender, PropertyChangedEventArgs e)
				{
					// Only changes to Value or IsTargetSpecific count as edits; other entry
					// property changes are ignored.
					if (e.PropertyName == nameof(MbedConfiguration.ConfigurationEntry.Value) || e.PropertyName == nameof(MbedConfiguration.ConfigurationEntry.IsTargetSpecific))
						PropertyChanged?.Invoke(this, EventArgs.Empty);
				}

				public void BeginLoadingConfigurationEntries(MbedConfiguration.MbedConfigurationRequest request)
				{
					// Clears the old entries at once, so ExportSettings sees null while the new
					// query runs.
					Configuration = null;
					_Canceled?.Set();
					var cancelEvent = _Canceled = new ManualResetEvent(false);
					// The thread gets its own cancelEvent rather than reading _Canceled, so a
					// later call cannot swap the event this thread checks.
					new Thread(() => ThreadBody(request, cancelEvent)).Start();
				}
			}
			public MbedConfigurationLoader ConfigurationLoader { get; } = new MbedConfigurationLoader();


			public ControllerImpl(MbedBuildSettingsPage page)
			{
				WPFControl = page;
				_Dispatcher = page.Dispatcher;
				// Edits to loaded entries are reported as settings changes even while
				// _LoadInProgress is above zero.
				ConfigurationLoader.PropertyChanged += (s, e) => SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

			public UIElement WPFControl { get; private set; }
			public System.Windows.Forms.Control Control { get { return null; } }
			public AutoSizeKind AutoSizeMode { get { return AutoSizeKind.GrowOnly; } }

			public event SettingsChangedHandler SettingsChanged;

			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var settings = TypedCast.Cast<MbedBuildSubsystemSettings>(settingsObject);
				var extension = (settings.Extension as MbedBuildSubsystemSettingsExtension) ?? throw new Exception("Missing Mbed build settings extension");

				settings.OutputSubdirectory = OutputDirectory;
				settings.EnableVerboseBuild = VerboseBuild;
				settings.ExtraArguments = ExtraArguments;
				settings.ExtraSourceDirectories = ExtraSourceDirs;
				if (UsesSharedCheckout)
				{
					// A new shared checkout is created only when the ID has changed, so an
					// unchanged selection keeps its existing object. Clearing UsesSharedCheckout
					// removes settings.SharedCheckout.
					if (SharedCheckoutID != settings.SharedCheckout?.ID)
						settings.SharedCheckout = SharedCheckoutResolver.Create(SharedCheckoutID, ((ProjectContext2)_ProjectContext).ProjectDirectory);
				}
				else
					settings.SharedCheckout = null;

				// Only a ManagedToolchain with a non-null Key updates ToolchainID; any other
				// selection, or no selection, keeps the stored ID.
				var selectedToolchain = ((ToolchainController?.SelectedToolchain) as VisualGDB.Backend.NewToolchainEngine.ManagedToolchain)?.Key;
				if (selectedToolchain != null)
					settings.ToolchainID = selectedToolchain.Value;

				// Configuration entries and macros go into the pending-changes object, not the
				// settings. If the background query has not finished, Configuration is null and
				// only edited macros are stored.
				var cfg = ConfigurationLoader.Configuration;
				if (cfg != null)
				{
					var pending = ectx.GetPendingChangesObject<PendingMbedChanges>();
					pending.ConfigurationEntries = cfg;
					if(_PreprocessorMacrosChanged)
						pending.PreprocessorMacros = PreprocessorMacros;
				}
				else if (_PreprocessorMacrosChanged)
					ectx.GetPendingChangesObject<PendingMbedChanges>().PreprocessorMacros = PreprocessorMacros;
			}

			/// <summary>
			/// Raises _LoadInProgress for the whole import so the property setters below update
			/// bindings without raising SettingsChanged.
			/// </summary>
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = TypedCast.Cast<MbedBuildSubsystemSettings>(settingsObject);
				var extension = (settings.Extension as MbedBuildSubsystemSettingsExtension) ?? throw new Exception("Missing Mbed build settings extension");

				try
				{
					_LoadInProgress++;

					// A new controller is created on every import; its changes reach
					// SettingsChanged both directly, through the handler added below, and as
					// forwarded binding notifications set up in the ToolchainController setter.
					ToolchainController = new AdvancedToolchainSelectionControl.Controller(ToolchainRegistry.STM32, ToolchainLookup.Find(settings.ToolchainID), null);
					ToolchainController.PropertyChanged += ToolchainController_PropertyChanged1;
					
					ConfigurationLoader.TargetName = extension.MCUName;

					var mbedAppJson = new ConfigurationFile(Path.Combine(((ProjectContext4)_ProjectContext).BaseProjectDirectory, "mbed_app.json"));
					var pc = pendingChanges as PendingMbedChanges;
					// Entries saved in pending changes from an earlier export are shown again
					// without a new query. Removing the handler before adding it keeps repeated
					// imports of the same entries from subscribing twice.
					if (pc?.ConfigurationEntries != null)
					{
						ConfigurationLoader.Configuration = pc.ConfigurationEntries;
						foreach (var entry in pc.ConfigurationEntries)
						{
							entry.PropertyChanged -= ConfigurationEntry_PropertyChanged;
							entry.PropertyChanged += ConfigurationEntry_PropertyChanged;
						}
					}
					else
					{
						// Without pending entries, the query runs against the base project
						// directory, MCU name, BSP toolchain, mbed_app.json and the shared
						// checkout's output directory.
						var sharedCheckoutDir = SharedCheckoutResolver.GetOutputDirectory(settings.SharedCheckout, ((ProjectContext2)_ProjectContext).ProjectDirectory, false);
						ConfigurationLoader.BeginLoadingConfigurationEntries(new MbedConfiguration.MbedConfigurationRequest(((ProjectContext4)_ProjectContext).BaseProjectDirectory, extension.MCUName, ToolchainConverter.AsBundlePath(_ProjectContext.ProjectSettings?.BSPToolchain),
							mbedAppJson, sharedCheckoutDir));
					}


					UsesSharedCheckout = settings.SharedCheckout != null;
					SharedCheckoutID = settings.SharedCheckout?.ID;
					// Pending macros win over the contents of mbed_app.json; otherwise each file
					// entry is shown as its string form.
					PreprocessorMacros = (pendingChanges as PendingMbedChanges)?.PreprocessorMacros ?? mbedAppJson.GetEntries().Select(m => m.ToString()).ToArray();
					OutputDirectory = settings.OutputSubdirectory;
					VerboseBuild = settings.EnableVerboseBuild;
					ExtraArguments = settings.ExtraArguments;
					ExtraSourceDirs = settings.ExtraSourceDirectories;
				}
				finally
				{
					_LoadInProgress--;
					// Setting PreprocessorMacros above sets _PreprocessorMacrosChanged, so it is
					// reset here; only later user edits make ExportSettings store macros.
					_PreprocessorMacrosChanged = false;
				}
			}

			private void ToolchainController_PropertyChanged1(object sender, PropertyChangedEventArgs e)
			{
				SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

			private void ConfigurationEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(MbedConfiguration.ConfigurationEntry.Value) || e.PropertyName == nameof(MbedConfiguration.ConfigurationEntry.IsTargetSpecific))
					SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

			/// <summary>
			/// Always updates bindings; raises SettingsChanged only outside an import or context
			/// update. For example, VerboseBuild set during ImportSettings has _LoadInProgress at 1
			/// and stays silent.
			/// </summary>
			void OnSettingsPropertyChanged(string name)
			{
				OnPropertyChanged(name);
				if (_LoadInProgress > 0)
					return;
				SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

			/// <summary>
			/// Swaps the project context and refreshes the page resources against it with change
			/// notifications suppressed; returns true in every case.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				try
				{
					_LoadInProgress++;
					newProjectContext.UpdateResources(((UserControl)WPFControl).Resources, null, false);
					_ProjectContext = newProjectContext;
				}
				finally
				{
					_LoadInProgress--;
				}

				return true;
			}
			
			private AdvancedToolchainSelectionControl.Controller _ToolchainController;
			/// <summary>
			/// Forwards each change on the toolchain controller as a binding notification named
			/// "ToolchainController." plus the inner property name, so nested bindings refresh.
			/// </summary>
			public AdvancedToolchainSelectionControl.Controller ToolchainController{get { return _ToolchainController; } set { _ToolchainController = value; if (value != null) value.PropertyChanged += ToolchainController_PropertyChanged; OnPropertyChanged(nameof(ToolchainController)); }}
			void ToolchainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				OnPropertyChanged(nameof(ToolchainController) + "." + e.PropertyName);
			}

			private bool _VerboseBuild;
			public bool VerboseBuild
			{
				get { return _VerboseBuild; }
				set
				{
					_VerboseBuild = value;
					OnSettingsPropertyChanged(nameof(VerboseBuild));
				}
			}

			private string _OutputDirectory;
			public string OutputDirectory
			{
				get { return _OutputDirectory; }
				set
				{
					_OutputDirectory = value;
					OnSettingsPropertyChanged(nameof(OutputDirectory));
				}
			}

			private string _ExtraArguments;
			public string ExtraArguments
			{
				get { return _ExtraArguments; }
				set
				{
					_ExtraArguments = value;
					OnSettingsPropertyChanged(nameof(ExtraArguments));
				}
			}



			private ProjectContext3 _ProjectContext;


			private string _SharedCheckoutID;
			public string SharedCheckoutID
			{
				get { return _SharedCheckoutID; }
				set
				{
					_SharedCheckoutID = value;
					OnSettingsPropertyChanged(nameof(SharedCheckoutID));
				}
			}


			private bool _UsesSharedCheckout;
			public bool UsesSharedCheckout
			{
				get { return _UsesSharedCheckout; }
				set
				{
					_UsesSharedCheckout = value;
					OnPropertyChanged(nameof(UsesSharedCheckout));
				}
			}



			private string[] _ExtraSourceDirs;
			public string[] ExtraSourceDirs
			{
				get { return _ExtraSourceDirs; }
				set
				{
					_ExtraSourceDirs = value;
					OnSettingsPropertyChanged(nameof(ExtraSourceDirs));
				}
			}


			/// <summary>
			/// Set by every assignment to PreprocessorMacros and reset when an import ends;
			/// ExportSettings writes macros only while it is true.
			/// </summary>
			private bool _PreprocessorMacrosChanged;
			private string[] _PreprocessorMacros;
			public string[] PreprocessorMacros
			{
				get { return _PreprocessorMacros; }
				set
				{
					_PreprocessorMacros = value;
					_PreprocessorMacrosChanged = true;
					OnSettingsPropertyChanged(nameof(PreprocessorMacros));
				}
			}
		}

		/// <summary>
		/// Registers the page with the property-page host; the new members replace the base class
		/// ones with a fixed order of 1 &lt;&lt; 20 (1048576), an icon and the title.
		/// </summary>
		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public Stub()
			{
			}

			public new int SortOrder
			{
				get { return 1 << 20; }
			}
			public new System.Drawing.Image Icon
			{
				get { return VisualGDB.Properties.Resources.basic_build_32; }
			}
			public new string Title
			{
				get { return "Mbed Project"; }
			}
			/// <summary>
			/// The context is applied before the controller is returned, so _ProjectContext is set
			/// before the host calls ImportSettings.
			/// </summary>
			public new IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new MbedBuildSettingsPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
				return page.Controller;
			}
		}
	}
}
