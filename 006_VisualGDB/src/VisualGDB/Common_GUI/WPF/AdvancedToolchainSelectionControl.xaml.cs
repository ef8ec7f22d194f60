/*
 * A WPF control for picking a toolchain. Its nested Controller lists toolchains found for a build
 * target and can restore the last pick from the registry. Buttons in the view hand off to the
 * Controller to install, import, delete or edit toolchains. Entries in the list that are download
 * or import shortcuts are not kept as the selection: setting one first runs the install or import,
 * then rebuilds the list and selects the resulting toolchain. Each step that adds or changes
 * toolchains reinitializes the host statics before rediscovering, so the new list reflects the
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VelmeNex.WPF;
using ZalmeZa.Commands;
using AlviVia;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class AdvancedToolchainSelectionControl : UserControl
	{
		public AdvancedToolchainSelectionControl()
		{
			InitializeComponent();
			Loaded += AdvancedToolchainSelectionControl_Loaded;
		}

		/// <summary>
		/// The control uses regular Windows colors only when it is hosted inside a
		/// ProjectPropertiesWindow3.
		/// </summary>
		private void AdvancedToolchainSelectionControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (VisualParent.FindVisualParent<ProjectPropertiesWindow3>() != null)
				ApplyRegularWindowsColors();
		}

		private void DeleteItem_Click(object sender, RoutedEventArgs e)
		{
			// Each delete button is bound to its list item, so its DataContext is the toolchain to
			// remove. Items that are not ManagedToolchain are ignored.
			var toolchain = (((FrameworkElement) sender).DataContext as ManagedToolchain);
			if (toolchain != null)
			{
				try
				{
					(DataContext as Controller)?.DeleteToolchain(toolchain);
				}
				catch (Exception ex)
				{
					// A shared toolchain makes DeleteToolchain throw a UserFacingException, which
					// ends up here.
					MessageDialogs.HandleException(ex);
				}
			}
		}

		private void ProviderButton_Click(object sender, RoutedEventArgs e)
		{
			// No try block is needed here because ImportToolchain reports provider failures
			// itself.
			var provider = ((FrameworkElement) sender).DataContext as BasicToolchainProviderBase;
			(DataContext as Controller)?.ImportToolchain(provider);
		}

		/// <summary>
		/// The view model bound as this control's DataContext.
		/// </summary>
		public class Controller : INotifyPropertyChanged
		{
			public bool NoToolchainSelected { get { return SelectedToolchain == null; } }
			ISelectableToolchain _SelectedToolchain;

			public ISelectableToolchain SelectedToolchain
			{
				get { return _SelectedToolchain; }
				set
				{
					// The previous value is kept only if it is a real ManagedToolchain, so a
					// cancelled shortcut never reverts to another shortcut.
					var previousToolchain = _SelectedToolchain as ManagedToolchain;
					_SelectedToolchain = value;

					var shortcut = value as ToolchainDownloadShortcut;
					var importShortcut = value as ToolchainImportShortcut;
					if (shortcut != null)
					{
						var form = new ToolchainInstallForm(shortcut.Toolchain);
						// If the user cancels the install dialog, the combo box goes back to the
						// previous toolchain.
						if (form.ShowModal() != System.Windows.Forms.DialogResult.OK)
						{
							RevertToolchainSelection(previousToolchain);
							return;
						}
						var targetDir = form.installDirectory;
						HostHelpers.InitializeStatics();
						RebuildToolchainList();
						// The installed toolchain is found by its location, compared
						// case-insensitively. Assigning it re-enters this setter through the plain
						// branch, which raises the change notification. If nothing matches, the
						// selection becomes null.
						SelectedToolchain = Toolchains.OfType<ManagedToolchain>().FirstOrDefault(t => t.Location.ToLower() == targetDir.ToLower());
					}
					else if (importShortcut != null)
					{
						try
						{
							// The returned value is not used. The new toolchain is located
							// afterwards by matching the imported directory against toolchain
							// locations.
							var result = importShortcut.Provider.Import(importShortcut.Directory);
							HostHelpers.InitializeStatics();
							RebuildToolchainList();
							SelectedToolchain = Toolchains.OfType<ManagedToolchain>().FirstOrDefault(t => t.Location.ToLower() == importShortcut.Directory.ToLower());
						}
						catch (Exception ex)
						{
							MessageDialogs.ReportUnhandled(ex, true);
							RevertToolchainSelection(previousToolchain);
							return;
						}
					}
					else
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedToolchain)));

					// Evaluated for the final selection, so after a shortcut they match the
					// toolchain that the recursive call selected.
					ShowEditButton = (_SelectedToolchain as ManagedToolchain)?.CustomToolchain != null;
					ShowSDCardButton = !string.IsNullOrEmpty((_SelectedToolchain as ManagedToolchain)?.BSPToolchain?.Toolchain?.CompatibleSDCardImage);
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowEditButton)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSDCardButton)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoToolchainSelected)));
				}
			}

			private void RevertToolchainSelection(ManagedToolchain oldToolchain)
			{
				// The revert is posted to the current dispatcher rather than assigned directly, so
				// it runs after the present setter call, and whatever triggered it, has finished.
				Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => SelectedToolchain = oldToolchain));
			}

			private void RebuildToolchainList()
			{
				// A full rediscovery for the target's type and host, narrowed by the target's own
				// filter. Any previously held list object is replaced, not updated.
				Toolchains = HostHelpers.BspManager.ToolchainProviders.DiscoverToolchains(_Filter.Type, _Filter.Host).Where(_Filter.Filter).ToList();
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(Toolchains)));
			}

			public List<ISelectableToolchain> Toolchains { get; private set; }
			public List<BasicToolchainProviderBase> ToolchainProviders { get; } = new List<BasicToolchainProviderBase>();


			RegistryStore _RegKey;
			BuildTarget _Filter;
			private readonly RemoteHostSettings _RemoteHost;

			/// <summary>
			/// The order matters: the list must be built before SelectToolchainByKey searches it.
			/// When registry backup is on, the stored ID and version replace the key taken from
			/// initialSelection.
			/// </summary>
			public Controller(BuildTarget filter, DefaultSettings initialSelection, string registrySuffix = null)
			{
				_Filter = filter;
				RebuildToolchainList();

				Logger.Logger6.Write($"Creating toolchain controller: initial selection {initialSelection}");
				var key = initialSelection.Key;
				if (initialSelection.BackupFromRegistry)
				{
					// The registry path is Toolchains, then the suffix (or the toolchain type
					// name), then the host name. Each target type and host pair therefore
					// remembers its own choice.
					_RegKey = new RegistryStore("Toolchains\\" + (registrySuffix ?? filter.Type.ToString()) + "\\" + filter.Host?.HostName);
					key.ID = _RegKey.GetValue("ID") as string;
					key.Version = ToolchainVersion.TryParse(_RegKey.GetValue("Version") as string);
				}

				// For a valid remote host with no remembered ID, the default GCC toolchain ID is
				// selected instead.
				if (key.ID == null && RemoteHostSettings.IsValid(filter.Host))
					key = new ToolchainKey() { ID = "com.dravidor.toolchain.default-gcc" };

				SelectToolchainByKey(key);

				_RemoteHost = filter.Host;
				// Remote hosts get only the two manual importers. The early return skips both the
				// type-specific providers and the package manager provider.
				if (RemoteHostSettings.IsValid(filter.Host))
				{
					ToolchainProviders.Add(new CustomToolchainImporter(new PrefixedToolchainProvider(), "Specify toolchain manually by locating gdb executable...", ToolchainProviderIcon.OpenFile, ToolchainType.Linux, _RemoteHost));
					ToolchainProviders.Add(new CustomToolchainImporter(new YoctoToolchainProvider(_RemoteHost), "Specify a Yocto environment file...", ToolchainProviderIcon.OpenFile, ToolchainType.Linux, _RemoteHost));
					return;
				}

				switch (filter.Type)
				{
					case ToolchainType.Embedded:
						ToolchainProviders.Add(new GdbLocatorToolchainProvider());
						ToolchainProviders.Add(new IarKeilToolchainProvider());
						break;
					case ToolchainType.Windows:
						ToolchainProviders.Add(HostHelpers.BspManager.ToolchainProviders.PrimaryWindowsProvider);
						ToolchainProviders.Add(HostHelpers.BspManager.ToolchainProviders.SecondaryWindowsProvider);
						break;
					case ToolchainType.Linux:
						ToolchainProviders.Add(HostHelpers.BspManager.ToolchainProviders.LinuxProvider);
						break;
				}
				// Every non-remote target gets the package manager provider, including types that
				// have no case above.
				ToolchainProviders.Add(new PackageManagerToolchainProvider(filter.Type));
			}

			void SelectToolchainByKey(ToolchainKey key)
			{
				Logger.Logger6.Write($"SelectToolchainByKey({key})");
				if (key.ID != null)
				{
					// An exact key match (ID and version) is preferred. Otherwise the first
					// toolchain with the same ID is used, whatever its version. When neither
					// exists, the selection is set to null.
					SelectedToolchain = Toolchains.OfType<ManagedToolchain>().FirstOrDefault(t => t.Key.Equals(key)) ??
									   Toolchains.OfType<ManagedToolchain>().FirstOrDefault(t => t.Key.ID == key.ID);

					if (SelectedToolchain == null && Logger.Logger6.Enabled)
					{
						// The available keys are only gathered when the logger is enabled, to
						// avoid building the list for nothing.
						var allToolchains = Toolchains.OfType<ManagedToolchain>().Select(t => t.Key.ToString()).ToArray();
						Logger.Logger6.Write($"Could not select toolchain for {key} out of the following list: [" + string.Join(", ", allToolchains) + "]");
					}
				}
			}

			internal void DeleteToolchain(ManagedToolchain toolchain)
			{
				if (toolchain.IsShared)
					throw new UserFacingException("Cannot delete a toolchain that is shared with other users. Please stop sharing it first.");

				// After deletion the list is rediscovered, but the current selection is left as it
				// is.
				toolchain.DeleteInteractively();
				RebuildToolchainList();
			}

			internal void ImportToolchain(BasicToolchainProviderBase provider)
			{
				ToolchainKey result;
				try
				{
					// Run shows the provider's own UI and returns the key of the toolchain it
					// added. Any failure is reported and leaves both the list and the selection
					// untouched.
					result = provider.Run();
				}
				catch (Exception ex)
				{
					MessageDialogs.ReportUnhandled(ex, true);
					return;
				}
				HostHelpers.InitializeStatics();
				RebuildToolchainList();
				// If the returned key has a null ID, the current selection is kept.
				SelectToolchainByKey(result);
			}

			public bool ShowEditButton { get; private set; }

			public bool ShowSDCardButton { get; private set; }

			public event PropertyChangedEventHandler PropertyChanged;

			internal void EditSelectedToolchain()
			{
				// Only ManagedToolchains that wrap a custom toolchain can be edited. Anything else
				// returns silently.
				var tc = SelectedToolchain as ManagedToolchain;
				if (tc?.CustomToolchain == null)
					return;
				if (tc.CustomToolchain.IsShared)
					throw new UserFacingException("Cannot edit a toolchain that is shared via Team Settings");

				// The dialog edits a clone, so cancelling leaves the stored definition unchanged.
				// The cancel is signalled by throwing, which the button handler catches.
				var clone = tc.CustomToolchain.Toolchain.Clone();
				var wnd = new CustomToolchainEditWindow(clone, _RemoteHost, false);
				if (HostHelpers.ShowWindowDialog(wnd) != true)
					throw new OperationCanceledException();

				tc.CustomToolchain.Toolchain = clone;
				string target = null;
				// The file next to the toolchain is used only for local toolchains, and only when
				// it already exists. Otherwise the definition is saved under the toolchain's
				// app-data directory, which is created if missing.
				if (tc.Location != null && !RemoteHostSettings.IsValid(_RemoteHost))
					target = Path.Combine(tc.Location, "CustomToolchain.xml");

				if (target == null || !File.Exists(target))
					target = Path.Combine(tc.RelatedAppDataDirectory, "CustomToolchain.xml");

				Directory.CreateDirectory(Path.GetDirectoryName(target));
				XmlTools.SaveObject(tc.CustomToolchain, target, new Type[0]);

				HostHelpers.InitializeStatics();
				// Raising SelectedToolchain with the same object makes bindings refresh the edited
				// toolchain's display.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedToolchain)));
			}

			public void SelectSpecificToolchain(ManagedToolchain toolchain) { SelectedToolchain = toolchain; }

			public void SaveToRegistry()
			{
				// Nothing is written unless registry backup was set up in the constructor and a
				// ManagedToolchain with an ID is selected.
				var key = ((_SelectedToolchain as ManagedToolchain)?.Key) ?? default(ToolchainKey);
				if (_RegKey != null && key.ID != null)
				{
					_RegKey.SetValue("ID", key.ID);
					_RegKey.SetValue("Version", key.Version.ToString());
				}
			}

			public void DownloadSDCardImage()
			{
				var url = ((_SelectedToolchain as ManagedToolchain)?.BSPToolchain?.Toolchain?.CompatibleSDCardImage);
				// Only absolute http or https addresses are accepted. Anything else, including an
				// empty value, is shown as an error.
				if (string.IsNullOrEmpty(url) || (!url.StartsWith("http://") && !url.StartsWith("https://")))
				{
					MessageDialogs.ShowError("Invalid SD card image URL: " + url);
					return;
				}
				if (MessageDialogs.AskYesNo("Do you want to download the SD card image compatible with this toolchain?"))
					Process.Start(url);
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				(DataContext as Controller)?.EditSelectedToolchain();
			}
			catch (Exception ex)
			{
				MessageDialogs.ReportUnhandled(ex, true);
			}
		}

		public void ApplyRegularWindowsColors()
		{
			comboBox.ApplyRegularWindowsColors();
		}

		private void SDCard_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				(DataContext as Controller)?.DownloadSDCardImage();
			}
			catch (Exception ex)
			{
				MessageDialogs.ReportUnhandled(ex, true);
			}
		}
	}

	/// <summary>
	/// An immutable holder for a configuration set together with its default configuration and
	/// platform names.
	/// </summary>
	public struct RuntimeConfigurationInfo
	{
		public readonly BuildConfigurationSet Configurations;
		public readonly string[] DefaultConfigurationNames;
		public readonly string[] DefaultPlatformNames;

		public RuntimeConfigurationInfo(BuildConfigurationSet configurations, string[] defaultConfigurationNames, string[] defaultPlatformNames)
		{
			Configurations = configurations;
			DefaultConfigurationNames = defaultConfigurationNames;
			DefaultPlatformNames = defaultPlatformNames;
		}
	}

	public class ToolchainTemplateSelector : DataTemplateSelector
	{
		public DataTemplate Toolchain { get; set; }
		public DataTemplate DownloadableToolchain { get; set; }
		public DataTemplate SelectedToolchain { get; set; }

		/// <summary>
		/// A container with no ComboBoxItem ancestor is the combo box's own selection area, which
		/// gets the compact selected template. Items in the dropdown are split into local
		/// toolchains and downloadable ones.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (container.FindVisualParent<ComboBoxItem>() == null)
				return SelectedToolchain;
			if (item is ILocalToolchain)
				return Toolchain;
			return DownloadableToolchain;
		}
	}
}
