using System.Windows.Controls;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The unit-test settings of an ESP-IDF project: how long the test runner waits for the device
	/// to start, for each test, for the application trace to come up and for the run to finish.
	/// The values are kept in the project subsystem settings (a project without them gets them on
	/// the first save).
	/// </summary>
	internal class ESPIDFTestSettingsPage : SimpleSettingsPageBase
	{
		readonly TextBox _InitializationTimeout, _DefaultTestTimeout, _ApptraceInitializationTimeout, _FinalizationTimeout;

		public ESPIDFTestSettingsPage()
		{
			AddHeading("ESP-IDF Unit Tests");
			_InitializationTimeout = AddText("Initialization timeout:");
			_DefaultTestTimeout = AddText("Default test timeout:");
			_ApptraceInitializationTimeout = AddText("Application trace initialization timeout:");
			_FinalizationTimeout = AddText("Finalization timeout:");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var project = settings?.Project as ESPIDFProjectSubsystemSettings;
			var test = project?.TestSettings ?? new ESPIDFTestSettings();
			foreach (var box in new[] { _InitializationTimeout, _DefaultTestTimeout, _ApptraceInitializationTimeout, _FinalizationTimeout })
				box.IsEnabled = project != null;
			_InitializationTimeout.Text = test.InitializationTimeout.ToString();
			_DefaultTestTimeout.Text = test.DefaultTestTimeout.ToString();
			_ApptraceInitializationTimeout.Text = test.ApptraceInitializationTimeout.ToString();
			_FinalizationTimeout.Text = test.FinalizationTimeout.ToString();
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (!(settings?.Project is ESPIDFProjectSubsystemSettings project))
				return;
			var test = project.TestSettings ?? (project.TestSettings = new ESPIDFTestSettings());
			// A box that does not hold a non-negative number keeps the value it had.
			test.InitializationTimeout = ParseOrKeep(_InitializationTimeout, test.InitializationTimeout);
			test.DefaultTestTimeout = ParseOrKeep(_DefaultTestTimeout, test.DefaultTestTimeout);
			test.ApptraceInitializationTimeout = ParseOrKeep(_ApptraceInitializationTimeout, test.ApptraceInitializationTimeout);
			test.FinalizationTimeout = ParseOrKeep(_FinalizationTimeout, test.FinalizationTimeout);
		}

		static int ParseOrKeep(TextBox box, int oldValue)
		{
			return int.TryParse(box.Text?.Trim(), out int value) && value >= 0 ? value : oldValue;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			// The next free value after the ESP-IDF project page (0x210000), so it is listed right after it.
			public int SortOrder => 0x210001;
			public System.Drawing.Image Icon => Properties.Resources.espressif32;
			public string Title => "ESP-IDF Unit Tests";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new ESPIDFTestSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
