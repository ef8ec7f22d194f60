/*
 * Shows a modal editor for a framework's configurable properties, seeded with an existing
 * configuration. Run returns the edited dictionary with every entry that matches its default
 * removed, or null if the user cancels. Size and position of the window are remembered through
 * CommonGUIPreferences.
 */
using System.Collections.Generic;
using BSPEngine;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	partial class EditFrameworkPropertiesWindow
	{
		private EditFrameworkPropertiesWindow()
		{
			Controller = new ControllerImpl();
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.EditFrameworkPropertiesWindow, WindowLocationKeys.SizeAndPosition);
		}

		public ControllerImpl Controller { get; }

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
		}

		public static Dictionary<string, string> Run(EmbeddedFramework fw, Dictionary<string, string> configuration)
		{
			var wnd = new EditFrameworkPropertiesWindow();
			wnd.Controller.PropertyList = fw.ConfigurableProperties;
			// No copy is made, so unless the dialog assigns a new dictionary, the removals below
			// modify the caller's own dictionary.
			wnd.Controller.Configuration = configuration;
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return null;

			var result = wnd.Controller.Configuration;
			var defaults = fw.ConfigurableProperties.GetDefaultPropertyValues();
			// Only keys present in both the defaults and the result are compared; keys with no
			// default are always kept.
			foreach (var kv in defaults)
			{
				string value;
				if (result.TryGetValue(kv.Key, out value))
				{
					// Null and empty count as equal, so a value of null against a default of "" is
					// removed as a default.
					if ((value ?? "") == (kv.Value ?? ""))
						result.Remove(kv.Key);
				}
			}

			return result;
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public PropertyList PropertyList { get => _PropertyList; set { _PropertyList = value; OnPropertyChanged(nameof(PropertyList)); } }
			PropertyList _PropertyList;

			public Dictionary<string, string> Configuration { get => _Configuration; set { _Configuration = value; OnPropertyChanged(nameof(Configuration)); } }
			Dictionary<string, string> _Configuration;
		}
	}
}
