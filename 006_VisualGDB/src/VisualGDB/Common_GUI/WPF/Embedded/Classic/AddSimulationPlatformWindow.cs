/*
 * Shows a dialog that collects settings for adding a simulation platform: a toolchain, a name for
 * the simulation platform, and optionally a new name for the existing hardware platform. Run sets
 * whether renaming is allowed and shows the window. On OK it packs the controller's values into
 * Parameters; on cancel it returns null. The OK handler calls Validate, which only requires that a
 * managed toolchain is selected.
 */
using BSPEngine;
using System;
using System.Windows;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Interaction logic for AddSimulationPlatformWindow.xaml
	/// </summary>
	partial class AddSimulationPlatformWindow
	{
		public ControllerImpl Controller { get; }
		
		private AddSimulationPlatformWindow()
		{
			// The controller exists before InitializeComponent loads the XAML.
			Controller = new ControllerImpl();
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		/// <summary>
		/// Validation failure sets e.Cancel, so the dialog stays open while the selected
		/// toolchain is invalid.
		/// </summary>
		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            try
            {
                Controller.Validate();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
                e.Cancel = true;
            }
        }

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private bool _CanRename;

			/// <summary>
			/// Starts checked with the text Hardware; Run passes its EffectiveValue on as
			/// NewMainPlatformName.
			/// </summary>
			public GatedTextValue NewRegularPlatformName { get; } = new GatedTextValue(@"Hardware") {IsChecked = true};
			/// <summary>
			/// The toolchain picker targets Windows with no remote host settings.
			/// </summary>
			public AdvancedToolchainSelectionControl.Controller ToolchainController { get; } = new AdvancedToolchainSelectionControl.Controller(new BuildTarget(ToolchainType.Windows, (ZalmeZa.Commands.RemoteHostSettings)null), DefaultSettings.Instance, null);

			public string PlatformName
			{
				get
				{
					return _PlatformName;
				}
				set
				{
					_PlatformName = value;
					OnPropertyChanged(nameof(PlatformName));
				}
			}

			public bool CanRename
			{
				get
				{
					return _CanRename;
				}
				set
				{
					_CanRename = value;
					OnPropertyChanged(nameof(CanRename));
				}
			}

			/// <summary>
			/// The cast yields null when the picked toolchain is not a ManagedToolchain, which
			/// Validate then rejects.
			/// </summary>
			public ManagedToolchain SelectedToolchain => ToolchainController.SelectedToolchain as ManagedToolchain;

			/// <summary>
			/// Default name offered for the new platform until the user edits it.
			/// </summary>
			private string _PlatformName = @"Simulation";

			internal void Validate()
			{
				if (SelectedToolchain == null)
					throw new Exception("Please select a valid toolchain");
			}
		}

		private void ShowSimulationTutorial_Click(object sender, RoutedEventArgs e)
		{
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.SimulationDevices);
		}

		public class Parameters
		{
			public ManagedToolchain Toolchain;
			public string PlatformName;
			public string NewMainPlatformName;
		}

		public static Parameters Run(bool canRenameMainPlatform)
		{
			var wnd = new AddSimulationPlatformWindow();
			// Applied before the window is shown, so the rename controls start in the right state.
			wnd.Controller.CanRename = canRenameMainPlatform;
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return null;

			return new Parameters()
			       {
				       NewMainPlatformName = wnd.Controller.NewRegularPlatformName.EffectiveValue,
				       PlatformName = wnd.Controller.PlatformName,
				       Toolchain = wnd.Controller.SelectedToolchain,
			       };
		}
	}
}
