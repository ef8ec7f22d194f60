using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.TestEngine;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The sample page of the embedded project wizard: the samples the device's BSP ships (each
	/// a folder named in the BSP's example list, described by its sample.xml), with the
	/// description of the one chosen. The chosen sample brings the frameworks it requires.
	/// </summary>
	internal class EmbeddedBSPSamplePage : UserControl
	{
		readonly ListBox _Samples = new ListBox { MinHeight = 250 };
		readonly TextBlock _Description = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

		public EmbeddedBSPSamplePage()
		{
			var panel = new DockPanel { Margin = new Thickness(8) };
			var caption = new TextBlock { Text = "Sample to start the project from:", Margin = new Thickness(0, 0, 0, 4) };
			DockPanel.SetDock(caption, Dock.Top);
			DockPanel.SetDock(_Description, Dock.Bottom);
			panel.Children.Add(caption);
			panel.Children.Add(_Description);
			panel.Children.Add(_Samples);
			Content = panel;
			Controller = new ControllerImpl(this);
			_Samples.SelectionChanged += (s, e) => Controller.OnSampleChanged();
		}

		public ControllerImpl Controller { get; }

		/// <summary>A sample as listed.</summary>
		public class SampleItem
		{
			public ConfiguredSample.LoadedSample Sample;
			public override string ToString() => Sample.Sample.Name ?? Path.GetFileName(Sample.Directory);
		}

		/// <summary>
		/// The samples of one device's BSP and the $$NAME$$ values of the device, which the
		/// defaults of sample and framework parameters are computed from.
		/// </summary>
		public class SampleListController
		{
			public readonly LoadedBSP.ConfiguredMCU MCU;
			public readonly List<SampleItem> Samples = new List<SampleItem>();
			public readonly Dictionary<string, string> DictionaryForComputingDefaultValues;

			public SampleListController(LoadedBSP bsp, LoadedBSP.ConfiguredMCU mcu)
			{
				MCU = mcu;
				DictionaryForComputingDefaultValues = mcu?.BuildSystemDictionary(new SystemDirectories()) ?? new Dictionary<string, string>();
				foreach (var example in bsp?.BSP?.Examples ?? new string[0])
				{
					string dir = Path.Combine(bsp.Directory, example);
					string file = Path.Combine(dir, "sample.xml");
					if (!File.Exists(file))
						continue;
					try
					{
						var sample = XmlTools.LoadObject<EmbeddedProjectSample>(file);
						Samples.Add(new SampleItem { Sample = new ConfiguredSample.LoadedSample { Sample = sample, Directory = dir } });
					}
					catch (Exception ex)
					{
						Logger.ErrorLog.LogException(ex, "Failed to load " + file);
					}
				}
			}

			/// <summary>
			/// The frameworks the sample requires, looked up by ID among the BSP's own frameworks
			/// and the shared ones for its toolchain (the BSP's own win).
			/// </summary>
			public EmbeddedFramework[] ResolveFrameworks(EmbeddedProjectSample sample)
			{
				var ids = sample?.RequiredFrameworks ?? new string[0];
				if (ids.Length == 0 || MCU?.BSP == null)
					return new EmbeddedFramework[0];
				var candidates = (MCU.BSP.BSP?.Frameworks ?? new EmbeddedFramework[0]).AsEnumerable();
				if (MCU.BSP.Toolchain != null)
					candidates = candidates.Concat(HostHelpers.BspManager.EnumerateFrameworks(MCU.BSP.Toolchain));
				var result = new List<EmbeddedFramework>();
				foreach (var id in ids)
				{
					var fw = candidates.FirstOrDefault(f => f != null && (f.ID == id || f.ClassID == id) && f.IsCompatibleWithMCU(MCU.ExpandedMCU?.ID));
					if (fw == null)
						throw new Exception("The sample requires the " + id + " framework, which is not installed for this device");
					result.Add(fw);
				}
				return result.ToArray();
			}
		}

		public class ControllerImpl : WPFWizardPageController
		{
			readonly EmbeddedBSPSamplePage _Page;

			public ControllerImpl(EmbeddedBSPSamplePage page) : base(page, "Project sample")
			{
				_Page = page;
			}

			/// <summary>The sample list of the device applied last; null before a device is applied.</summary>
			public SampleListController BSPSampleController { get; private set; }

			public TestFrameworkDefinition TestFramework { get; private set; }

			/// <summary>
			/// A sample from the device vendor's own sample collection; this page lists the BSP's
			/// samples only, so it stays null unless a caller sets one.
			/// </summary>
			public VendorSample SelectedVendorSample { get; set; }

			public void ApplyState(LoadedBSP bsp, LoadedBSP.ConfiguredMCU mcu, TestFrameworkDefinition testFramework)
			{
				TestFramework = testFramework;
				string previous = (_Page._Samples.SelectedItem as SampleItem)?.ToString();
				BSPSampleController = new SampleListController(bsp, mcu);
				_Page._Samples.ItemsSource = BSPSampleController.Samples;
				_Page._Samples.SelectedItem = BSPSampleController.Samples.FirstOrDefault(s => s.ToString() == previous) ?? BSPSampleController.Samples.FirstOrDefault();
				RaiseInputsValidChangedEvent();
			}

			internal void OnSampleChanged()
			{
				var sample = (_Page._Samples.SelectedItem as SampleItem)?.Sample?.Sample;
				_Page._Description.Text = sample?.Description ?? "";
				OnPropertyChanged(nameof(SelectedSample));
				RaiseInputsValidChangedEvent();
			}

			/// <summary>The chosen sample with its required frameworks and empty parameter values; null when none is chosen.</summary>
			public ConfiguredSample SelectedSample
			{
				get
				{
					var item = _Page._Samples.SelectedItem as SampleItem;
					if (item == null || BSPSampleController == null)
						return null;
					return new ConfiguredSample
					{
						Sample = item.Sample,
						Parameters = new Dictionary<string, string>(),
						Frameworks = BSPSampleController.ResolveFrameworks(item.Sample.Sample),
						FrameworkParameters = new Dictionary<string, string>(),
					};
				}
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (BSPSampleController != null && BSPSampleController.Samples.Count > 0 && _Page._Samples.SelectedItem == null)
					return "Please select a sample";
				return null;
			}
		}
	}
}
