/*
 * Wizard page titled "Customization". Its controller adds no state or validation to the base
 * controller and is built before InitializeComponent runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Toolchains
{
	/// <summary>
	/// Interaction logic for ToolchainEditPage.xaml
	/// </summary>
	partial class ToolchainEditPage : UserControl
	{
		public ControllerImpl Controller { get; }

		public ToolchainEditPage()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public class ControllerImpl : WPFWizardPageController
		{
			public ControllerImpl(UIElement control)
				: base(control, "Customization")
			{
			}
		}
	}
}
