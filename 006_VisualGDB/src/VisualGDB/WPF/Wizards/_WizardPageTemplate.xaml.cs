/*
 * Skeleton wizard page: the control creates a WPFWizardPageController subclass with a placeholder
 * title and uses it as its own binding context.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards
{
	internal partial class _WizardPageTemplate : UserControl
	{
		public _WizardPageTemplate()
		{
			InitializeComponent();

			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{
			public ControllerImpl(UIElement control) : base(control, "<TODO: PAGE NAME>")
			{
			}
		}
	}
}
