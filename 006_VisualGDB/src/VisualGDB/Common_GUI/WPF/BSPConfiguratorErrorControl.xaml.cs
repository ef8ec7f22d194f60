/*
 * Stands in for a debug method configurator when one could not be created. It shows the exception
 * text and reports no configuration, no settings types, no live variables and no validation error.
 * SetConfiguration ignores its input, and SettingsChanged is never raised here.
 */
using BSPEngine;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for BSPConfiguratorErrorControl.xaml
	/// </summary>
	public partial class BSPConfiguratorErrorControl : UserControl, ICustomDebugMethodConfigurator, ICustomSettingsTypeProvider
	{
		public BSPConfiguratorErrorControl(Exception ex)
		{
			InitializeComponent();
			// ToString includes the exception type, message, inner exceptions and stack trace, so
			// the full failure is visible.
			txtDetails.Text = ex.ToString();
		}

		public object Control => this;

		public object Configuration => null;

		public ICustomSettingsTypeProvider TypeProvider => this;

		public bool SupportsLiveVariables => false;

		public Type[] SettingsObjectTypes => new Type[0];

		public event EventHandler SettingsChanged;

		public void SetConfiguration(object configuration, KnownInterfaceInstance context)
		{

		}

		public bool TryFixSettingsFromStubError(IGDBStubInstance stub) => false;

		public string ValidateSettings() => null;
	}
}
