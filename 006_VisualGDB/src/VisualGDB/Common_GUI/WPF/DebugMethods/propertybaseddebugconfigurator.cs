/*
 * Edits debug method settings as a property list. The editor displays the given list,
 * SetConfiguration merges the supplied values over the list's defaults, and each edit in the
 * editor raises SettingsChanged.
 */
#pragma warning disable 1591

using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.DebugMethods
{
	public partial class PropertyBasedDebugConfigurator : System.Windows.Controls.UserControl, BSPEngine.ICustomDebugMethodConfigurator
	{
		public PropertyBasedDebugConfigurator(BSPEngine.PropertyList propertyList, bool hasLiveVars)
		{
			InitializeComponent();
			SupportsLiveVariables = hasLiveVars;
			editor.PropertyList = propertyList;
		}

		public object Control => this;
		public bool SupportsLiveVariables { get; private set; }
		/// <summary>
		/// Each read returns a fresh copy, so callers can change it without touching the editor. If
		/// the editor has no dictionary, the copy is empty.
		/// </summary>
		public object Configuration => new System.Collections.Generic.Dictionary<string, string>(editor.Dictionary ?? new System.Collections.Generic.Dictionary<string, string>());
		public BSPEngine.ICustomSettingsTypeProvider TypeProvider => null;
		public event System.EventHandler SettingsChanged;

		public string ValidateSettings() => null;

		public void SetConfiguration(object configuration, BSPEngine.KnownInterfaceInstance context)
		{
			// Starting from the defaults means keys missing from the configuration keep their
			// default values. For example, defaults {a=1, b=2} with configuration {b=5} give {a=1,
			// b=5}.
			var c = editor.PropertyList?.GetDefaultPropertyValues() ?? new System.Collections.Generic.Dictionary<string, string>();

			foreach (var kv in (configuration as System.Collections.Generic.Dictionary<string, string>).EnsureNotNull())
				c[kv.Key] = kv.Value;

			editor.Dictionary = c;
		}

		public bool TryFixSettingsFromStubError(BSPEngine.IGDBStubInstance stub) => false;

		void editor_PropertyChanged(PropertyListEditor sender, BSPEngine.PropertyEntry entry, string newValue) => SettingsChanged?.Invoke(this, System.EventArgs.Empty);
	}
}
