/*
 * A modal WPF dialog lets the user edit a project's configuration rows and platform rows, then
 * turns those edits into a flat list of configuration records. Run builds a ControllerImpl from
 * the project settings and shows the window. Only when the dialog returns true does it ask the
 * controller for the final list. Each row carries bit flags saying which settings components it
 * overrides, and any change to a collection or entry sets the controller's shared _Changed flag.
 * On output, rows become records for one axis plus records for each platform/configuration pair
 * whose flags overlap, and SettingsUpdater fills each record's override fields with XML-cloned
 * copies of existing values.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class AdvancedConfigurationManagerWindow : System.Windows.Window
	{
		AdvancedConfigurationManagerWindow(ControllerImpl controller)
		{
			Controller = controller;
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.ConfigurationManagerKey, WindowLocationKeys.ConfigurationWindowKey);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// A null result comes with changed=false both when the dialog is cancelled and when
		/// nothing was edited, so callers must test changed before using the list.
		/// </summary>
		public static List<VisualGDBConfiguration> Run(VisualGDBProjectSettings2 settings, RuntimeConfigurationInfo runtimeConfigurations,out bool changed)
		{
			var controller = new ControllerImpl(settings,runtimeConfigurations);
			var wnd = new AdvancedConfigurationManagerWindow(controller);
			if(HostHelpers.ShowWindowDialog(wnd) != true)
			{
				changed = false;
				return null;
			}
			return controller.BuildFinalConfigurationList(out changed);
		}

		private void AddConfiguration_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Clones the selected configuration, or the last one if none is selected, and
				// inserts the copy right after its source.
				Controller.Configurations.CloneSelectedItem();
			}
			catch(Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void AddLinuxPlatform_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Passing settings types makes the clone turn on its project or debug flag when a
				// type differs from the project's current one. Later,
				// UpdateConfigurationObjectFields swaps a copied override of the wrong type for a
				// fresh instance of the new type.
				Controller.Platforms.CloneSelectedItem(typeof(LinuxProjectSubsystemSettings), typeof(RemoteDebugSubsystemSettings));
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void AddWindowsPlatform_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Controller.Platforms.CloneSelectedItem(typeof(WindowsProjectSubsystemSettings), typeof(LocalDebugSubsystemSettings));
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void RemoveItem_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// The clicked element's DataContext is the row entry; RemoveItem throws if the
				// entry belongs to neither list, and HandleException reports it.
				var entry = (sender as System.Windows.FrameworkElement)?.DataContext as ControllerImpl.ConfigurationEntry;
				if (entry != null)
					Controller.RemoveItem(entry);
			} catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void MoveDown_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// The button's DataContext is expected to be the collection itself; if it is not,
				// coll is null and the click does nothing.
				var coll = (sender as System.Windows.FrameworkElement)?.DataContext as ControllerImpl.ConfigurationCollection;
				coll?.MoveSelectedItem(+1);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void MoveUp_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				var coll = (sender as System.Windows.FrameworkElement)?.DataContext as ControllerImpl.ConfigurationCollection;
				coll?.MoveSelectedItem(-1);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ResetToDefaults_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				var coll = (sender as System.Windows.FrameworkElement)?.DataContext as ControllerImpl.ConfigurationCollection;
				// A null or foreign collection makes ResetCollectionToDefaults throw "Unknown
				// collection", which is reported rather than ignored.
				Controller.ResetCollectionToDefaults(coll);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		void ShowHelp_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.Overview);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			readonly RuntimeConfigurationInfo _RuntimeConfigurations;
			/// <summary>
			/// Maps each stored record's (Name, PlatformName) pair to the record, so output can
			/// reuse and update existing objects instead of rebuilding them.
			/// </summary>
			Dictionary<ConfigurationId, VisualGDBConfiguration> _OriginalConfigurationsByKey = new Dictionary<ConfigurationId, VisualGDBConfiguration>();
			public ConfigurationCollection Configurations { get; }
			public ConfigurationCollection Platforms { get; }
			readonly SettingsUpdater _Updater;
			readonly Type _OriginalProjectSettingsType, _OriginalDebugSettingsType;
			bool _Changed;

			/// <summary>
			/// Each stored record feeds the configuration row named by its Name and the platform
			/// row named by its PlatformName. Rows are deduplicated by name, and their flags are
			/// ORed across all records sharing that name. When no record names an axis, rows are
			/// taken from the runtime configurations: Title for configurations, Description for
			/// platforms.
			/// </summary>
			public ControllerImpl(VisualGDBProjectSettings2 settings, RuntimeConfigurationInfo runtimeConfigurations)
			{
				var allConfigurations = new Dictionary<string, ConfigurationEntry>();
				var allPlatforms = new Dictionary<string, ConfigurationEntry>();
				_RuntimeConfigurations = runtimeConfigurations;
				_Updater = new SettingsUpdater(settings);
				_OriginalProjectSettingsType = settings.Project?.GetType();
				_OriginalDebugSettingsType = settings.Debug?.GetType();
				foreach (var cfg in settings.Configurations.EnsureNotNull())
				{
					if (!cfg.Name.IsNullOrEmpty())
						allConfigurations.GetOrInsert(cfg.Name, c => new ConfigurationEntry(this, c, false)).SetFlagsFrom(cfg);
					if (!cfg.PlatformName.IsNullOrEmpty())
						allPlatforms.GetOrInsert(cfg.PlatformName, c => new ConfigurationEntry(this, c, true)).SetFlagsFrom(cfg);
					_OriginalConfigurationsByKey[new ConfigurationId(cfg.Name, cfg.PlatformName)] = cfg;
				}
				if (allConfigurations.Count == 0)
				{
					foreach (var c in runtimeConfigurations.Configurations.Items)
					{
						if (!c.Title.IsNullOrEmpty())
							allConfigurations.GetOrInsert(c.Title, d => new ConfigurationEntry(this, d, false));
					}
				}
				if (allPlatforms.Count == 0)
				{
					foreach (var c in runtimeConfigurations.Configurations.Items)
					{
						if (!c.Description.IsNullOrEmpty())
							allPlatforms.GetOrInsert(c.Description, d => new ConfigurationEntry(this, d, true));
					}
				}
				Configurations = new ConfigurationCollection(this,allConfigurations.Select(c => c.Value));
				Platforms = new ConfigurationCollection(this, allPlatforms.Select(p => p.Value), true);
				Configurations.Entries.CollectionChanged += CollectionChanged;
				Platforms.Entries.CollectionChanged += CollectionChanged;
				// Creating entries assigns Name and Mergeable, which fire OnPropertyChanged and
				// set _Changed; without this reset, an untouched dialog would still report a
				// change.
				_Changed = false;
			}

			void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				_Changed = true;
			}

			public List<VisualGDBConfiguration> BuildFinalConfigurationList(out bool changed)
			{
				changed = _Changed;
				if (!changed)
					return null;

				var unspecializedConfigs = BuildUnspecializedFinalEntries(Configurations.Entries, false);
				var unspecializedPlatforms = BuildUnspecializedFinalEntries(Platforms.Entries, true);
				var specializedEntries = BuildSpecializedFinalEntries();
				// Platform-only records come first, then configuration-only records, then one
				// record per platform/configuration pair.
				return unspecializedPlatforms.Concat(unspecializedConfigs).Concat(specializedEntries).ToList();
			}

			List<VisualGDBConfiguration> BuildUnspecializedFinalEntries(IEnumerable<ConfigurationEntry> highLevelEntries, bool isPlatformList)
			{
				var result = new List<VisualGDBConfiguration>();
				// These are components flagged on every row of the other axis. Such a component on
				// this row would already be carried by the pair record for every combination, so
				// it is stripped here.
				var definedForEveryOpposingRow = DefinedForAll(isPlatformList ? Configurations.Entries : Platforms.Entries);
				var defaultNameList = isPlatformList ? _RuntimeConfigurations.DefaultPlatformNames : _RuntimeConfigurations.DefaultConfigurationNames;
				// No single-axis records are emitted when the names match the defaults in the same
				// order, no row keeps a component after stripping, and no row has a CMake
				// extension. Example: defaults ["Debug","Release"] with rows Debug and Release
				// carrying no flags yields an empty list.
				if (highLevelEntries.Select(e => e.Name).SequenceEqual(defaultNameList) && highLevelEntries.FirstOrDefault(e => (e.Components & ~definedForEveryOpposingRow) != 0 || e.Mergeable?.ExportExtension()!=null) == null)
				{
					return result;
				}
				foreach (var entry in highLevelEntries)
				{
					var filteredComponents = entry.Components & ~definedForEveryOpposingRow;
					// The key leaves the other axis null, so only a stored single-axis record is
					// reused, found by the row's name at load time; otherwise a new record is
					// created.
					if (!_OriginalConfigurationsByKey.TryGetValue(new ConfigurationId(isPlatformList ? null : entry.OriginalName, isPlatformList ? entry.OriginalName : null), out var result1))
						result1 = new VisualGDBConfiguration();
					if(isPlatformList)
						result1.PlatformName = entry.Name;
					else
						result1.Name = entry.Name;
					result1.MergeableBuildSettingsExtension = entry.Mergeable?.ExportExtension();
					// currentPlatform is passed only for platform rows, so settings-type
					// replacement applies to platform records and not to configuration records.
					_Updater.UpdateConfigurationObjectFields(result1, filteredComponents,isPlatformList ? null : entry.OriginalEntry,
						isPlatformList ? entry.OriginalEntry : null, isPlatformList ? entry : null);
					result.Add(result1);
				}
				return result;
			}

			/// <summary>
			/// Emits one record for each platform × configuration pair whose flag sets intersect.
			/// Example: a platform with Project|Debug and a configuration with Debug|Build combine
			/// to Debug, so the record carries only a debug override.
			/// </summary>
			List<VisualGDBConfiguration> BuildSpecializedFinalEntries()
			{
				var result = new List<VisualGDBConfiguration>();
				foreach (var platform in Platforms.Entries)
				{
					foreach (var cfg in Configurations.Entries)
					{
						var combined = platform.Components & cfg.Components;

						if (combined != 0)
						{
							if (!_OriginalConfigurationsByKey.TryGetValue(new ConfigurationId(cfg.OriginalName, platform.OriginalName), out var result1))
								result1 = new VisualGDBConfiguration();
							result1.Name = cfg.Name;
							result1.PlatformName = platform.Name;
							_Updater.UpdateConfigurationObjectFields(result1, combined,cfg.OriginalEntry,platform.OriginalEntry, platform);
							result.Add(result1);
						}
					}
				}
				return result;
			}

			/// <summary>
			/// ANDs the flags of every entry, giving the components all rows share. Example:
			/// {Build|Debug, Debug} gives Debug; an empty list gives the default value, 0.
			/// </summary>
			ConfigurationComponents DefinedForAll(IEnumerable<ConfigurationEntry> entries)
			{
				ConfigurationComponents? combined = null;
				foreach(var e in entries)
				{
					if(combined != null)
						combined &= e.Components;
					else
						combined = e.Components;
				}
				return combined ?? default(ConfigurationComponents);
			}

			public void RemoveItem(ConfigurationEntry entry)
			{
				if (Platforms.Entries.Contains(entry))
					Platforms.RemoveEntry(entry);
				else if (Configurations.Entries.Contains(entry))
					Configurations.RemoveEntry(entry);
				else
					throw new Exception("Could not find matching collection");
			}

			/// <summary>
			/// Compared by reference, so only the controller's own two collections are accepted.
			/// </summary>
			public void ResetCollectionToDefaults(ConfigurationCollection coll)
			{
				if (coll == Configurations)
					Configurations.ResetToDefaults(_RuntimeConfigurations.DefaultConfigurationNames);
				else if (coll == Platforms)
					Platforms.ResetToDefaults(_RuntimeConfigurations.DefaultPlatformNames);
				else
					throw new Exception("Unknown collection");
			}

			/// <summary>
			/// One row in either list. _PresentComponents holds the flags that the Separate*
			/// properties toggle and that the record builders use.
			/// </summary>
			public class ConfigurationEntry : NotifyPropertyChangedImpl
			{
				#region Setup
				public string Name { get => _Name; set { _Name = value; OnPropertyChanged(nameof(Name)); } }
				public readonly ConfigurationEntry OriginalEntry;
				public readonly Type NewProjectSettingsType, NewDebugSettingsType;
				public readonly ControllerImpl Controller;
				public readonly string OriginalName;
				public bool IsPlatform { get;  }
				public ConfigurationComponents _PresentComponents;
				
				public ConfigurationEntry(ControllerImpl controller, string name, bool isPlatform, ConfigurationEntry source = null, Type newProjectSettingsType = null, Type newDebugSettingsType = null)
				{
					Controller = controller;
					// OriginalName is set only here, so renaming through Name keeps the key used
					// to find this row's stored records.
					Name = OriginalName = name;
					IsPlatform = isPlatform;
					// A clone of a clone still points to the first loaded entry, so lookups by
					// OriginalEntry.OriginalName reach that entry's stored records.
					OriginalEntry = source?.OriginalEntry ?? source;
					if (source != null)
						_PresentComponents = source._PresentComponents;
					NewProjectSettingsType = newProjectSettingsType;
					NewDebugSettingsType = newDebugSettingsType;
					// Every entry starts with an empty CMake model; SetFlagsFrom may replace it
					// with one loaded from a record.
					Mergeable = new CMakeModel((MergeableBuildSubsystemSettingsExtensionBase)null, isPlatform);
				}

				/// <summary>
				/// Every property change, including forwarded CMake model changes, marks the whole
				/// controller as changed.
				/// </summary>
				protected override void OnPropertyChanged(string name)
				{
					Controller._Changed = true;

					base.OnPropertyChanged(name);
				}

				public CMakeModel Mergeable
				{
					get => _CMake;
					// Unhooks the old model before hooking the new one, so a replaced model no
					// longer raises changes on this entry. Nested changes are forwarded as
					// "Mergeable.<property>".
					set
					{
						if (_CMake != null)
							_CMake.PropertyChanged -= Mergeable_PropertyChanged;
						_CMake = value;
						OnPropertyChanged(nameof(Mergeable));
						if (value != null)
							value.PropertyChanged += Mergeable_PropertyChanged;
					}
				}

				private void Mergeable_PropertyChanged(object sender, PropertyChangedEventArgs e)
				{
					OnPropertyChanged(nameof(Mergeable)+"." + e.PropertyName);
				}
				private CMakeModel _CMake;
				private string _Name;



				#endregion

				public bool SeparateProject
				{
					// Each Separate* property reads or toggles one bit of _PresentComponents,
					// leaving the other bits as they are.
					get => (_PresentComponents & ConfigurationComponents.ProjectSettings) != 0;
					set
					{
						if (value)
							_PresentComponents |= ConfigurationComponents.ProjectSettings;
						else
							_PresentComponents &= ~ConfigurationComponents.ProjectSettings;
						OnPropertyChanged(nameof(SeparateProject));
					}
				}
				
				public bool SeparateBuild
				{
					get => (_PresentComponents & ConfigurationComponents.BuildSettings) != 0;
					set
					{
						if (value)
							_PresentComponents |= ConfigurationComponents.BuildSettings;
						else
							_PresentComponents &= ~ConfigurationComponents.BuildSettings;
						OnPropertyChanged(nameof(SeparateBuild));
					}
				}

				public bool SeparateDebug
				{
					get => (_PresentComponents & ConfigurationComponents.DebugSettings) != 0;
					set
					{
						if (value)
							_PresentComponents |= ConfigurationComponents.DebugSettings;
						else
							_PresentComponents &= ~ConfigurationComponents.DebugSettings;
						OnPropertyChanged(nameof(SeparateDebug));
					}
				}

				public override string ToString() => Name;

				/// <summary>
				/// Flags accumulate over every record with this row's name. The CMake model is
				/// taken only from records that are not fully specialized, and with several such
				/// records the last one wins.
				/// </summary>
				public void SetFlagsFrom(VisualGDBConfiguration cfg)
				{
					_PresentComponents |= cfg.DefinedComponents;
					if (!cfg.IsFullySpecialized)
						Mergeable = new CMakeModel(cfg.MergeableBuildSettingsExtension, IsPlatform);
				}

				public ConfigurationComponents Components => _PresentComponents;

				public class CMakeModel : NotifyPropertyChangedImpl
				{
					public string[] AdditionalDefinitions
					{
						get => _AdditionalMacros;
						set
						{
							_AdditionalMacros = value;
							OnPropertyChanged(nameof(AdditionalDefinitions));
							OnPropertyChanged(nameof(Summary));
						}
					}

					string[] _AdditionalMacros;

					public string BuildType
					{
						get => _BuildType;
						set
						{
							_BuildType = value;
							OnPropertyChanged(nameof(BuildType));
							OnPropertyChanged(nameof(Summary));
						}
					}

					string _BuildType;


					public bool IsExpanded
					{
						get => _IsExpanded;
						set
						{
							_IsExpanded = value;
							OnPropertyChanged(nameof(IsExpanded));
						}
					}

					bool _IsExpanded;

					public string Summary
					{
						get
						{
							// Counts each additional definition plus one for a build type.
							// Example: two definitions and a build type give a count of 3 for
							// Pluralize; with none of either, the result is "none".
							if (AdditionalDefinitions.IsNullOrEmpty() && string.IsNullOrEmpty(BuildType))
								return "none";
							var count = AdditionalDefinitions?.Length??0;
							if (!string.IsNullOrEmpty(BuildType))
								count++;
							return SizeFormatter.Pluralize(count, "definition", false);
						}
					}

					/// <summary>
					/// The names of the CMake build type enum values, in enum order, as offered
					/// choices.
					/// </summary>
					public string[] BuildTypes => Enum.GetValues(typeof(CMakeBuildSubsystemSettings.CMakeBuildType)).OfType<object>().Select(o => o.ToString()).ToArray();

					public CMakeModel(MergeableBuildSubsystemSettingsExtensionBase extension, bool isPlatform)
					{
						// Platform rows cannot carry a build type; only configuration rows can.
						CanHaveBuildType = !isPlatform;
						// Only a CMake mergeable extension is loaded; a null or other extension
						// leaves the model empty.
						if (extension is MergeableCMakeBuildSubsystemSettingsExtension mc)
						{
							AdditionalDefinitions = mc.AdditionalDefinitions;
							BuildType = mc.BuildTypeOverride;
						}
					}

					public MergeableCMakeBuildSubsystemSettingsExtension ExportExtension()
					{
						// An empty build type, or any build type on a platform row, counts as
						// none. If no definitions remain either, null is returned so the record
						// gets no extension.
						var buildType = BuildType == "" || !CanHaveBuildType ? null : BuildType;
						if (buildType == null && _AdditionalMacros.IsNullOrEmpty())
							return null;
						return new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = buildType, AdditionalDefinitions = _AdditionalMacros };
					}

					public bool CanHaveBuildType { get; }
				}

			}

			public class ConfigurationCollection : NotifyPropertyChangedImpl
			{
				private readonly ControllerImpl _Controller;

				public ObservableCollection<ConfigurationEntry> Entries { get; }

				public ConfigurationEntry SelectedEntry
				{
					get => _SelectedEntry;
					set
					{
						_SelectedEntry = value;
						OnPropertyChanged(nameof(SelectedEntry));
					}
				}

				ConfigurationEntry _SelectedEntry;

				public bool IsPlatformList { get; }

				public string ResetText => "Delete all " + Noun + "s and reset to defaults";

				public ConfigurationCollection(ControllerImpl controller, IEnumerable<ConfigurationEntry> entries, bool isPlatforms = false)
				{
					_Controller = controller;
					Entries = new ObservableCollection<ConfigurationEntry>(entries);
					IsPlatformList = isPlatforms;
				}

				public string Noun => IsPlatformList ? "platform" : "configuration";

				/// <summary>
				/// The new name keeps the source's non-digit prefix and bumps its numeric suffix
				/// until it is unused. Example: "Debug2" gives prefix "Debug" and id 2, so the
				/// first candidate is "Debug3". "Release" has no suffix, so id becomes 1 and the
				/// candidate is "Release2".
				/// </summary>
				public void CloneSelectedItem(Type newProjectSettingsType = null, Type newDebugSettingsType = null)
				{
					var src = SelectedEntry ?? Entries.LastOrDefault() ?? throw new Exception("Could not find an entry to clone");
					int idx;
					for(idx = src.Name.Length - 1; idx > 0; idx--)
					{
						if (char.IsDigit(src.Name[idx]))
							continue;
						break;
					}
					string prefix = src.Name.Substring(0, idx + 1);
					int id = 0;
					int.TryParse(src.Name.Substring(idx + 1), out id);
					if (id == 0)
						id = 1;
					// Inserts after the source; if the source is not in this list, the new entry
					// goes at the end.
					idx = Entries.IndexOf(src);
					if (idx == -1)
						idx = Entries.Count - 1;
					string newName;
					do
					{
						newName = prefix + (++id);
					} while (Entries.FirstOrDefault(e => e.Name == newName) != null);
					var newEntry = new ConfigurationEntry(src.Controller, newName,IsPlatformList,src, newProjectSettingsType, newDebugSettingsType);
					// Flags are forced on only when the requested type differs from the project's
					// original settings type, so cloning to the same kind of platform keeps the
					// source's flags.
					if(newProjectSettingsType!=null && _Controller._OriginalProjectSettingsType != newProjectSettingsType)
						newEntry.SeparateProject = true;
					if (newDebugSettingsType != null && _Controller._OriginalDebugSettingsType != newDebugSettingsType)
						newEntry.SeparateDebug =  true;
					Entries.Insert(idx + 1, newEntry);
					SelectedEntry = newEntry;
				}

				public void MoveSelectedItem(int delta)
				{
					// The target index is clamped to the list bounds, so moving the first entry up
					// or the last entry down does nothing.
					if (SelectedEntry == null)
						throw new Exception("Please select a " + Noun + " first.");
					var oldIndex = Entries.IndexOf(SelectedEntry);
					if (oldIndex == -1)
						return;
					var newIndex = oldIndex + delta;
					if (newIndex < 0)
						newIndex = 0;
					if (newIndex >= Entries.Count)
						newIndex = Entries.Count - 1;
					if (oldIndex == newIndex)
						return;
					Entries.Move(oldIndex, newIndex);
				}

				public void RemoveEntry(ConfigurationEntry entry)
				{
					// Keeps at least one entry in each list; an empty list is only possible
					// through reset, which repopulates it.
					if (Entries.Count == 1)
						throw new Exception("Cannot remove the last " + Noun + ". Use the 'reset' button below to restore default " + Noun + "s.");
					Entries.Remove(entry);
				}

				public void ResetToDefaults(string[] names)
				{
					// Throws before clearing, so a missing default list leaves the current entries
					// intact.
					if (names.IsNullOrEmpty())
						throw new Exception("Default " + Noun + "s are not defined");
					Entries.Clear();
					// Reset entries have no flags and no CMake settings.
					foreach (var name in names)
						Entries.Add(new ConfigurationEntry(_Controller, name, IsPlatformList));
				}
			}

			/// <summary>
			/// Fills the override fields of output records, taking missing values from the
			/// project's stored records or project-wide settings.
			/// </summary>
			class SettingsUpdater
			{
				private System.Xml.Serialization.XmlSerializer _Serializer;
				private IEnumerable<VisualGDBConfiguration> _AllConfigurations;
				private readonly VisualGDBProjectSettings2 _Settings;

				public SettingsUpdater(VisualGDBProjectSettings2 settings)
				{
					_AllConfigurations = settings.Configurations ?? new List<VisualGDBConfiguration>();
					_Settings = settings;
				}

				/// <summary>
				/// A round trip through XML gives an independent copy, so editing the new record
				/// does not alter the record it was copied from. The serializer is built on first
				/// use and then reused.
				/// </summary>
				_Ty CloneSettingsRelatedObject<_Ty>(_Ty obj)
				{
					if (_Serializer == null)
						_Serializer = new System.Xml.Serialization.XmlSerializer(typeof(object), SettingsSerializers.KnownTypes);
					using (var ms = new System.IO.MemoryStream())
					{
						_Serializer.Serialize(ms, obj);
						ms.Position = 0;
						var raw = _Serializer.Deserialize(ms);
						return (_Ty)raw;
					}
				}

				/// <summary>
				/// Does nothing if value is already set. Otherwise it takes the first stored
				/// record, in list order, that matches the predicate and has a non-null value for
				/// the getter.
				/// </summary>
				void TryLookupValueIfMissing<_Ty>(ref _Ty value, Func<VisualGDBConfiguration, bool> predicate, Func<VisualGDBConfiguration, _Ty> getter) where _Ty : class
				{
					if (value != null)
						return;
					foreach (var c in _AllConfigurations)
					{
						if (!predicate(c))
							continue;
						var obj = getter(c);
						if (obj != null)
						{
							value = obj;
							break;
						}
					}
				}

				/// <summary>
				/// A component that is not flagged clears its field. A flagged one keeps an
				/// existing value; otherwise it searches the exact original pair (only when both
				/// original entries are given), then records on the same axis under the original
				/// name, then the project-wide default, then any record named on that axis, then
				/// any record. Whatever is found is cloned into the field.
				/// </summary>
				void UpdateSingleField<_Ty>(VisualGDBConfiguration cfgObj, ConfigurationComponents components, ConfigurationComponents component, Func<VisualGDBConfiguration, _Ty> getter, Action<VisualGDBConfiguration, _Ty> setter, Func<VisualGDBProjectSettings2, _Ty> optionalDefaultGetter, ConfigurationEntry originalConfig, ConfigurationEntry originalPlatform) where _Ty : class
				{
					if ((components & component) == 0)
					{
						setter(cfgObj, default(_Ty));
						return;
					}
					var original = getter(cfgObj);
					// Records with neither a configuration name nor a platform name are left
					// untouched.
					if (original == null && (cfgObj.Name != null || cfgObj.PlatformName != null))
					{
						_Ty value = default(_Ty);
						if (originalConfig != null && originalPlatform != null)
						{
							string sourcePlatformName = (originalPlatform?.OriginalName ?? cfgObj.PlatformName), sourceConfigName = (originalConfig?.OriginalName ?? cfgObj.Name);
							TryLookupValueIfMissing(ref value, c => c.PlatformName == sourcePlatformName && c.Name == sourceConfigName, getter);
						}

						if (value == null)
						{
							// The axis is judged by whether PlatformName is set, so pair records
							// search along the platform axis.
							bool isPlatform = cfgObj.PlatformName != null;
							var originalEntry = isPlatform ? originalPlatform : originalConfig;
							if (originalEntry != null)
								TryLookupValueIfMissing(ref value, c => (isPlatform ? c.PlatformName : c.Name) == originalEntry.OriginalName, getter);
							if (value == null && optionalDefaultGetter != null)
								value = optionalDefaultGetter(_Settings);
							TryLookupValueIfMissing(ref value, c => (isPlatform ? c.PlatformName : c.Name) != null, getter);
							TryLookupValueIfMissing(ref value, c => true, getter);
						}
						if (value != null)
						{
							var newValue= CloneSettingsRelatedObject(value);
							setter(cfgObj, newValue);
						}
					}
				}

				public void UpdateConfigurationObjectFields(VisualGDBConfiguration cfgObj, ConfigurationComponents components, ConfigurationEntry originalConfig, ConfigurationEntry originalPlatform, ConfigurationEntry currentPlatform)
				{
					UpdateSingleField(cfgObj, components, ConfigurationComponents.ProjectSettings, c => c.ProjectSettingsOverride, (c, v) => c.ProjectSettingsOverride = v, s => s.Project, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components, ConfigurationComponents.BuildSettings, c => c.BuildSettingsOverride, (c, v) => c.BuildSettingsOverride = v, s => s.Build, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components, ConfigurationComponents.DebugSettings, c => c.DebugSettingsOverride, (c, v) => c.DebugSettingsOverride = v, s => s.Debug, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components, ConfigurationComponents.ProjectExtension, c => c.ProjectSettingsExtension, (c, v) => c.ProjectSettingsExtension = v, null, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components, ConfigurationComponents.BuildExtension, c => c.BuildSettingsExtension, (c, v) => c.BuildSettingsExtension = v, null, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components, ConfigurationComponents.DebugExtension, c => c.DebugSettingsExtension, (c, v) => c.DebugSettingsExtension = v, null, originalConfig, originalPlatform);
					// After filling, an override whose type differs from the platform's new
					// settings type is replaced by a default instance of that type, discarding the
					// copied values.
					if (currentPlatform?.NewProjectSettingsType != null && cfgObj.ProjectSettingsOverride != null && cfgObj.ProjectSettingsOverride.GetType() != currentPlatform.NewProjectSettingsType)
					{
						cfgObj.ProjectSettingsOverride = (ProjectSubsystemSettingsBase)Activator.CreateInstance(currentPlatform.NewProjectSettingsType);
					}
					if (currentPlatform?.NewDebugSettingsType != null && cfgObj.DebugSettingsOverride != null && cfgObj.DebugSettingsOverride.GetType() != currentPlatform.NewDebugSettingsType)
						cfgObj.DebugSettingsOverride = (DebugSubsystemSettingsBase)Activator.CreateInstance(currentPlatform.NewDebugSettingsType);
				}
			}
		}
	}
}
