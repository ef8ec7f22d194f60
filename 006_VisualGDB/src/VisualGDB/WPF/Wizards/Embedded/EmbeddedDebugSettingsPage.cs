using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The debug page of the embedded project wizard: the debug method (and device) for the chosen
	/// MCU, starting from the method of the project template, if it has one.
	/// </summary>
	internal class EmbeddedDebugSettingsPage : UserControl
	{
		readonly DebugMethodSettingsControl _Methods = new DebugMethodSettingsControl();

		public EmbeddedDebugSettingsPage()
		{
			var panel = new DockPanel { Margin = new Thickness(8) };
			var caption = new TextBlock { Text = "Debug method:", Margin = new Thickness(0, 0, 0, 4) };
			DockPanel.SetDock(caption, Dock.Top);
			panel.Children.Add(caption);
			panel.Children.Add(_Methods);
			Content = panel;
			Controller = new ControllerImpl(this);
			_Methods.SettingsChanged += (s, e) => Controller.OnSettingsChanged();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{
			readonly EmbeddedDebugSettingsPage _Page;
			bool _Initialized;

			public ControllerImpl(EmbeddedDebugSettingsPage page) : base(page, "Debug method")
			{
				_Page = page;
			}

			/// <summary>
			/// Lists the debug methods for the device; the given method (else the template's) is
			/// selected first.
			/// </summary>
			public void ApplyState(LoadedBSP.ConfiguredMCU mcu, EmbeddedUserProjectTemplate template, DebugMethodReference? existingMethod)
			{
				_Page._Methods.Initialize(mcu, existingMethod ?? template?.DebugSettings?.DebugMethod ?? default(DebugMethodReference));
				_Initialized = true;
				RaiseInputsValidChangedEvent();
			}

			internal void OnSettingsChanged()
			{
				OnPropertyChanged(nameof(SelectedDebugMethod));
				RaiseInputsValidChangedEvent();
			}

			public ConfiguredDebugMethod SelectedDebugMethod => _Initialized ? _Page._Methods.TryGetConfiguredMethod() : null;

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (!_Initialized)
					return null;
				if (_Page._Methods.TryGetConfiguredMethod() == null)
					return "Please select a debug method";
				return _Page._Methods.ValidateSettings();
			}
		}
	}
}
