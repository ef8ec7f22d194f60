/*
 * Edits ESP-IDF settings for two build systems at once: the ESP-IDF extension of the CMake build
 * subsystem and the older ESP-IDF build subsystem. Both groups of controls are always shown.
 * Import enables each group only when its settings object is present, and Export writes only to
 * the objects that exist. As a result, the legacy fields of a CMake project and the CMake fields
 * of a legacy project stay untouched. GetCMakeSettings is shared by Import and Export, so both
 * reach the same extension object.
 */
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The ESP-IDF settings of a project: for a CMake project, the chip the project is built for,
	/// the serial port and baud rate it is programmed and monitored through, its main component and
	/// the build options; for a project of the older ESP-IDF build system, its source directory and
	/// the number of build threads.
	/// </summary>
	internal class ESPIDFProjectPropertyPage : SimpleSettingsPageBase
	{
		readonly TextBox _Target, _Port, _BaudRate, _MainComponent, _SourceDirectory, _BuildThreads;
		readonly CheckBox _UseCCache, _SuppressTestChecks;

		public ESPIDFProjectPropertyPage()
		{
			AddHeading("ESP-IDF Project (CMake)");
			_Target = AddText("Target chip (IDF_TARGET):");
			_Port = AddText("COM port:");
			_BaudRate = AddText("Baud rate:");
			_MainComponent = AddText("Main component:");
			_UseCCache = AddCheck("Use ccache to speed up the builds");
			_SuppressTestChecks = AddCheck("Do not check the prerequisites of the unit tests");

			AddHeading("ESP-IDF Project (legacy build system)");
			_SourceDirectory = AddText("Source directory:");
			_BuildThreads = AddText("Build threads (0 for one per CPU core):");
		}

		/// <summary>
		/// Returns null when the build subsystem is not CMake or when the project mode settings or
		/// the extension are missing; each ?. step passes the null along instead of throwing.
		/// </summary>
		static CMakeBuildSubsystemSettings.ESPIDFSettings GetCMakeSettings(VisualGDBProjectSettings2 settings)
		{
			return (settings?.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension;
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var idf = GetCMakeSettings(settings);
			// Only the CMake controls are toggled here; the page itself stays enabled so that the
			// legacy group can be enabled on its own below.
			foreach (var control in new Control[] { _Target, _Port, _BaudRate, _MainComponent, _UseCCache, _SuppressTestChecks })
				control.IsEnabled = idf != null;
			_Target.Text = idf?.IDFTarget ?? "";
			_Port.Text = idf?.COMPort ?? "";
			_BaudRate.Text = idf?.BaudRate ?? "";
			_MainComponent.Text = idf?.MainComponentName ?? "";
			_UseCCache.IsChecked = idf?.UseCCache ?? false;
			_SuppressTestChecks.IsChecked = idf?.SuppressTestPrerequisiteChecks ?? false;

			var legacy = settings?.Build as ESPIDFBuildSubsystemSettings;
			// The chained assignment gives both legacy controls the same enabled state.
			_SourceDirectory.IsEnabled = _BuildThreads.IsEnabled = legacy != null;
			_SourceDirectory.Text = legacy?.SourceDirectory ?? "";
			// With no legacy settings the box is empty; otherwise the count is shown as decimal
			// text, e.g. "0" or "8".
			_BuildThreads.Text = legacy?.BuildThreadCount.ToString() ?? "";
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var idf = GetCMakeSettings(settings);
			if (idf != null)
			{
				idf.IDFTarget = NullIfEmpty(_Target);
				idf.COMPort = NullIfEmpty(_Port);
				// The baud rate is kept as text and is stored without being parsed as a number.
				idf.BaudRate = NullIfEmpty(_BaudRate);
				idf.MainComponentName = NullIfEmpty(_MainComponent);
				idf.UseCCache = _UseCCache.IsChecked == true;
				idf.SuppressTestPrerequisiteChecks = _SuppressTestChecks.IsChecked == true;
			}

			if (settings?.Build is ESPIDFBuildSubsystemSettings legacy)
			{
				legacy.SourceDirectory = NullIfEmpty(_SourceDirectory);
				// Text that is not a whole number, or is negative, leaves the previous thread
				// count in place: "8" stores 8, "0" stores 0 (one per CPU core per the label),
				// while "-1" or "four" change nothing.
				if (int.TryParse(_BuildThreads.Text?.Trim(), out int threads) && threads >= 0)
					legacy.BuildThreadCount = threads;
			}
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x210000;
			public System.Drawing.Image Icon => Properties.Resources.espressif32;
			public string Title => "ESP-IDF Project";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new ESPIDFProjectPropertyPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
