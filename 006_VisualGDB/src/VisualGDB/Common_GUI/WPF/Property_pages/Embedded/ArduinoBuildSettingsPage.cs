/*
 * Shows and edits the Arduino build subsystem's settings on a page built from stacked headings,
 * text boxes and check boxes. Import fills the controls from the project settings and disables the
 * whole page when the build subsystem is not Arduino. Export writes the controls back only into
 * Arduino build settings and otherwise leaves the settings alone. The nested Stub creates the page
 * and hands it the project context.
 */
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The build settings of an Arduino project: the output subdirectory, extra library
	/// directories, extra compiler flags, verbose builds and the SPIFFS partition.
	/// </summary>
	internal class ArduinoBuildSettingsPage : SimpleSettingsPageBase
	{
		/// <summary>
		/// The multi-line boxes (library directories, compiler flags) hold one entry per line and
		/// are converted with JoinLines on Import and GetLines on Export.
		/// </summary>
		readonly System.Windows.Controls.TextBox _OutputSubdirectory, _LibraryDirectories, _CompilerFlags, _SPIFFSDirectory;
		readonly System.Windows.Controls.CheckBox _IgnoreNormalLibraries, _Verbose, _AutoBuildSPIFFS;

		public ArduinoBuildSettingsPage()
		{
			AddHeading("Arduino Build");
			_OutputSubdirectory = AddText("Output subdirectory (relative to the project):");
			_LibraryDirectories = AddText("Additional library directories, one per line:", true);
			_IgnoreNormalLibraries = AddCheck("Ignore the normal library directories");
			_CompilerFlags = AddText("Extra compiler flags, one per line:", true);
			_Verbose = AddCheck("Verbose build output");
			AddHeading("SPIFFS");
			_SPIFFSDirectory = AddText("SPIFFS directory (empty for the \"data\" subdirectory of the project):");
			_AutoBuildSPIFFS = AddCheck("Build the SPIFFS partition automatically");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var build = settings?.Build as ArduinoBuildSubsystemSettings;
			// Disabling the page rather than hiding it keeps the controls visible but read-only
			// for non-Arduino projects, where they show the fallback values below.
			IsEnabled = build != null;
			_OutputSubdirectory.Text = build?.OutputSubdirectory ?? "";
			_LibraryDirectories.Text = JoinLines(build?.AdditionalLibraryDirectories);
			_IgnoreNormalLibraries.IsChecked = build?.IgnoreNormalLibraryDirectories ?? false;
			_CompilerFlags.Text = JoinLines(build?.ExtraCompilerFlags);
			_Verbose.IsChecked = build?.EnableVerboseBuild ?? false;
			_SPIFFSDirectory.Text = build?.SPIFFSDirectory ?? "";
			// With no Arduino settings this box shows checked, unlike the other check boxes, which
			// fall back to unchecked.
			_AutoBuildSPIFFS.IsChecked = build?.AutoBuildSPIFFSPartition ?? true;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (!(settings?.Build is ArduinoBuildSubsystemSettings build))
				return;
			// An emptied box falls back to the OutputSubdirectory of a freshly constructed
			// settings object rather than to null, so this page never leaves the setting blank.
			build.OutputSubdirectory = NullIfEmpty(_OutputSubdirectory) ?? new ArduinoBuildSubsystemSettings().OutputSubdirectory;
			build.AdditionalLibraryDirectories = GetLines(_LibraryDirectories);
			build.IgnoreNormalLibraryDirectories = _IgnoreNormalLibraries.IsChecked == true;
			build.ExtraCompilerFlags = GetLines(_CompilerFlags);
			build.EnableVerboseBuild = _Verbose.IsChecked == true;
			// An empty box is stored as null, which the label describes as the project's "data"
			// subdirectory.
			build.SPIFFSDirectory = NullIfEmpty(_SPIFFSDirectory);
			build.AutoBuildSPIFFSPartition = _AutoBuildSPIFFS.IsChecked == true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x300000;
			public System.Drawing.Image Icon => Properties.Resources.basic_build_32;
			public string Title => "Arduino Build";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new ArduinoBuildSettingsPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
