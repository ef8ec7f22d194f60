/*
 * Builds a wizard page in code from a toolchain combo box, a filter text box and a device list,
 * and forwards their events to the nested controller, which holds the list state.
 * InitializeFromTemplate stores the project context and the template's preferred toolchain and
 * device IDs, then fills and selects a toolchain. A change of toolchain selection runs
 * OnToolchainChanged, which rebuilds the full device list from that toolchain's BSPs, reapplies
 * the filter and selects the preferred device. ApplyFilter narrows the full list into the list
 * box. MCUSettings and validation read whatever is selected at the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The device page of the embedded project wizard: the toolchain to build with and the device
	/// (MCU) from the BSPs installed for it, filtered by a search text. A project template that
	/// names a toolchain and device preselects them.
	/// </summary>
	internal class EmbeddedMCUSelectionPage : UserControl
	{
		readonly ComboBox _Toolchains = new ComboBox { Margin = new Thickness(0, 2, 0, 8) };
		readonly TextBox _Filter = new TextBox { Margin = new Thickness(0, 2, 0, 4) };
		readonly ListBox _Devices = new ListBox { MinHeight = 300 };

		public EmbeddedMCUSelectionPage()
		{
			var panel = new DockPanel { Margin = new Thickness(8) };
			var top = new StackPanel();
			top.Children.Add(new TextBlock { Text = "Toolchain:" });
			top.Children.Add(_Toolchains);
			top.Children.Add(new TextBlock { Text = "Device (type to filter):" });
			top.Children.Add(_Filter);
			DockPanel.SetDock(top, Dock.Top);
			panel.Children.Add(top);
			panel.Children.Add(_Devices);
			Content = panel;

			Controller = new ControllerImpl(this);
			// Each control event only calls into the controller, so all selection logic lives in
			// one place.
			_Toolchains.SelectionChanged += (s, e) => Controller.OnToolchainChanged();
			_Filter.TextChanged += (s, e) => Controller.ApplyFilter();
			_Devices.SelectionChanged += (s, e) => Controller.OnDeviceChanged();
			_Devices.MouseDoubleClick += (s, e) => Controller.OnDeviceDoubleClicked();
		}

		public ControllerImpl Controller { get; }

		/// <summary>A device as listed: its BSP entry and the text shown for it.</summary>
		public class DeviceItem
		{
			public LoadedBSP.LoadedMCU MCU;
			/// <summary>
			/// This text is both what the list shows and what ApplyFilter searches, so the filter
			/// matches package descriptions as well as IDs; an ID A with package B is shown as "A
			/// (B)", and null parts become empty text.
			/// </summary>
			public override string ToString() => MCU.ExpandedMCU?.ID + "  (" + MCU.BSP?.BSP?.PackageDescription + ")";
		}

		public class ControllerImpl : WPFWizardPageController
		{
			readonly EmbeddedMCUSelectionPage _Page;
			/// <summary>
			/// The full, sorted device list of the current toolchain; the list box only ever shows
			/// this list or a filtered copy of it.
			/// </summary>
			List<DeviceItem> _AllDevices = new List<DeviceItem>();
			/// <summary>
			/// These are null when the template names no toolchain or device; they are kept so that
			/// every later toolchain change tries to reselect the template's device.
			/// </summary>
			string _PreferredToolchainID, _PreferredMCUID;

			public ControllerImpl(EmbeddedMCUSelectionPage page) : base(page, "Device selection")
			{
				_Page = page;
			}

			public NewEmbeddedProjectSubsystem ProjectSubsystem { get; private set; }
			public CLanguageStandard LanguageStandard { get; private set; }
			public ImportedExternalProject ImportedProject { get; private set; }
			public string ProjectDirectory { get; private set; }

			ManagedToolchain SelectedToolchain => _Page._Toolchains.SelectedItem as ManagedToolchain;
			LoadedBSP.LoadedMCU SelectedMCU => (_Page._Devices.SelectedItem as DeviceItem)?.MCU;

			/// <summary>
			/// Fills the toolchain list (embedded toolchains with a BSP toolchain definition) and
			/// preselects the template's toolchain and device, if it names them.
			/// </summary>
			public void InitializeFromTemplate(EmbeddedUserProjectTemplate template, NewEmbeddedProjectSubsystem subsystem, CLanguageStandard languageStandard, ImportedExternalProject importedProject, string projectDirectory)
			{
				ProjectSubsystem = subsystem;
				LanguageStandard = languageStandard;
				ImportedProject = importedProject;
				ProjectDirectory = projectDirectory;
				_PreferredToolchainID = template?.Profile?.ToolchainID;
				_PreferredMCUID = template?.Profile?.McuID;

				// Read before ItemsSource is replaced, so that a repeated initialization can keep
				// the toolchain chosen earlier.
				var previous = SelectedToolchain;
				// Toolchains without a BSP toolchain are dropped because the ID comparisons below
				// and OnToolchainChanged read BSPToolchain.
				var toolchains = HostHelpers.BspManager.ToolchainProviders.GetAll(null).Where(t => t?.BSPToolchain != null).ToList();
				_Page._Toolchains.ItemsSource = toolchains;
				// The order of preference is the template's toolchain ID, then the previously
				// selected ID, then the first entry; an empty list leaves nothing selected.
				_Page._Toolchains.SelectedItem =
					toolchains.FirstOrDefault(t => _PreferredToolchainID != null && t.BSPToolchain.Key.ID == _PreferredToolchainID)
					?? toolchains.FirstOrDefault(t => previous != null && t.BSPToolchain.Key.ID == previous.BSPToolchain.Key.ID)
					?? toolchains.FirstOrDefault();
			}

			internal void OnToolchainChanged()
			{
				var toolchain = SelectedToolchain?.BSPToolchain;
				// BSPs with no MCU array and devices without an ID are skipped, so
				// DeviceItem.ToString and the preferred-ID match never hit a null ID; sorting
				// ignores case.
				_AllDevices = toolchain == null ? new List<DeviceItem>() :
					HostHelpers.BspManager.GetBspsForToolchain(toolchain, null)
						.SelectMany(b => b.MCUs ?? new LoadedBSP.LoadedMCU[0])
						.Where(m => m?.ExpandedMCU?.ID != null)
						.OrderBy(m => m.ExpandedMCU.ID, StringComparer.InvariantCultureIgnoreCase)
						.Select(m => new DeviceItem { MCU = m }).ToList();
				// The current search text is applied to the new list, so the filter survives a
				// toolchain switch.
				ApplyFilter();
				if (_PreferredMCUID != null)
					_Page._Devices.SelectedItem = _AllDevices.FirstOrDefault(d => d.MCU.ExpandedMCU.ID == _PreferredMCUID);
			}

			internal void ApplyFilter()
			{
				string filter = _Page._Filter.Text?.Trim() ?? "";
				// The selection is saved and put back after the source swap, so a device that
				// still matches the filter stays selected.
				var selected = _Page._Devices.SelectedItem;
				_Page._Devices.ItemsSource = filter == "" ? _AllDevices : _AllDevices.Where(d => d.ToString().IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1).ToList();
				_Page._Devices.SelectedItem = selected;
				// Filtering can drop the selected device, so the page's validity is re-evaluated.
				RaiseInputsValidChangedEvent();
			}

			internal void OnDeviceChanged()
			{
				// MCUSettings is computed from the selection, so bindings to it are told to
				// re-read it.
				OnPropertyChanged(nameof(MCUSettings));
				RaiseInputsValidChangedEvent();
			}

			internal void OnDeviceDoubleClicked()
			{
				if (SelectedMCU != null)
					RequestNextOrFinish();
			}

			/// <summary>STM8 devices are built with the CXSTM8 compiler, which only the MSBuild subsystem supports.</summary>
			public bool IsSTM8 => SelectedToolchain?.BSPToolchain?.Toolchain?.Subtype == ToolchainSubtype.CXSTM8;

			/// <summary>The chosen toolchain and device, the device with its default configuration.</summary>
			public EmbeddedMCUSettings MCUSettings
			{
				get
				{
					var mcu = SelectedMCU;
					return new EmbeddedMCUSettings
					{
						SelectedToolchain = SelectedToolchain,
						SelectedMCU = mcu == null ? null : new LoadedBSP.ConfiguredMCU(mcu, new Dictionary<string, string>()),
					};
				}
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SelectedToolchain == null)
					return "Please select a toolchain";
				if (SelectedMCU == null)
					return "Please select a device";
				return null;
			}
		}
	}
}
