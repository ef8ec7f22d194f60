/*
 * Presents an older BSP configurator as a debug method configurator. The constructor places the
 * inner configurator's UI in either the WPF host or the WinForms host and forwards its change
 * notifications. Configuration reads and writes pass straight through to the inner configurator.
 */
#pragma warning disable 1591

using VisualGDB.WPF.Embedded;

namespace VisualGDB.Common_GUI.WPF.DebugMethods
{
	/// <summary>
	/// Interaction logic for LegacyDebugMethodConfiguratorAdapter.xaml
	/// </summary>
	public partial class LegacyDebugMethodConfiguratorAdapter : System.Windows.Controls.UserControl, BSPEngine.ICustomDebugMethodConfigurator
	{
		BSPEngine.ICustomBSPConfigurator _InnerConfigurator;
		bool _ConfigurationSet;

		public LegacyDebugMethodConfiguratorAdapter(BSPEngine.ICustomBSPConfigurator configurator, bool hasLiveVars)
		{
			InitializeComponent();
			_InnerConfigurator = configurator;

			// Configurators that expose a WPF control are shown in the WPF host, and the WinForms
			// host is collapsed. All others supply a WinForms control instead.
			if (configurator is IConfiguratorControl wpf)
			{
				winformsHost.Visibility = System.Windows.Visibility.Collapsed;
				wpfHost.Visibility = System.Windows.Visibility.Visible;
				wpfHost.Content = wpf.WPFControl;
			}
			else
				winformsHost.Child = configurator.Control;

			SupportsLiveVariables = hasLiveVars;
			// Only ICustomBSPConfigurator2 raises change events. Sender and arguments are
			// forwarded unchanged, so listeners see the inner configurator as the sender.
			if (configurator is BSPEngine.ICustomBSPConfigurator2 c2)
				c2.SettingsChanged += (s, e) =>
				{
					SettingsChanged?.Invoke(s, e);
				};
		}

		public object Control => this;
		public object Configuration => _InnerConfigurator.Configuration;
		public BSPEngine.ICustomSettingsTypeProvider TypeProvider => null;
		public bool SupportsLiveVariables { get; private set; }

		public event System.EventHandler SettingsChanged;

		public void SetConfiguration(object configuration, BSPEngine.KnownInterfaceInstance context)
		{
			// Until a dictionary has been set once, non-dictionary input is ignored. After that,
			// such input goes through the cast below and sets the inner configuration to null.
			if (!(configuration is System.Collections.Generic.Dictionary<string, string>) && !_ConfigurationSet)
				return;

			_InnerConfigurator.Configuration = configuration as System.Collections.Generic.Dictionary<string, string>;
			_ConfigurationSet = true;
		}

		public bool TryFixSettingsFromStubError(BSPEngine.IGDBStubInstance stub) => false;
		public string ValidateSettings() => null;
	}
}
