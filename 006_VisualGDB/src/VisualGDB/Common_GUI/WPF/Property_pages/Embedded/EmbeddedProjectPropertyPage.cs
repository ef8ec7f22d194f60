/*
 * Edits the general embedded project settings held in EmbeddedProjectSubsystemSettings. Import
 * copies them into text boxes and check boxes, and disables the page for projects whose subsystem
 * settings are not embedded. Export copies the controls back only when such settings exist. The
 * linker script search path is edited as one directory per line.
 */
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The general settings of an embedded project: the main source directory, a memory map that
	/// overrides the device's one, the linker script include search path, whether advanced build
	/// variables are exported and whether the checks of an imported project are skipped.
	/// </summary>
	internal class EmbeddedProjectPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _MainSourceDirectory, _MemoryMapOverride, _LinkerScriptSearchPath;
		readonly System.Windows.Controls.CheckBox _ExportAdvancedVariables, _SkipImportedChecks;

		public EmbeddedProjectPropertyPage()
		{
			AddHeading("Embedded Project");
			_MainSourceDirectory = AddText("Main source directory:");
			_MemoryMapOverride = AddText("Memory map override (leave empty to use the device's memories):");
			_LinkerScriptSearchPath = AddText("Linker script include search path, one directory per line:", true);
			_ExportAdvancedVariables = AddCheck("Export advanced build variables");
			_SkipImportedChecks = AddCheck("Skip the checks of the imported project");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var project = settings?.Project as EmbeddedProjectSubsystemSettings;
			IsEnabled = project != null;
			// Null strings are shown as empty text, so the boxes never hold null.
			_MainSourceDirectory.Text = project?.MainSourceDirectory ?? "";
			_MemoryMapOverride.Text = project?.MemoryMapOverride ?? "";
			_LinkerScriptSearchPath.Text = JoinLines(project?.LinkerScriptIncludeSearchPath);
			_ExportAdvancedVariables.IsChecked = project?.ExportAdvancedBuildVariables ?? false;
			_SkipImportedChecks.IsChecked = project?.SkipImportedProjectChecks ?? false;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (!(settings?.Project is EmbeddedProjectSubsystemSettings project))
				return;
			// An emptied main source directory is stored as the literal "$(ProjectDir)" instead of
			// null, so the setting always has a value after Export.
			project.MainSourceDirectory = NullIfEmpty(_MainSourceDirectory) ?? "$(ProjectDir)";
			// An empty override is stored as null, which the label describes as using the device's
			// own memories.
			project.MemoryMapOverride = NullIfEmpty(_MemoryMapOverride);
			// Whatever GetLines returns for the box is stored, one directory per line of text.
			project.LinkerScriptIncludeSearchPath = GetLines(_LinkerScriptSearchPath);
			project.ExportAdvancedBuildVariables = _ExportAdvancedVariables.IsChecked == true;
			project.SkipImportedProjectChecks = _SkipImportedChecks.IsChecked == true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200000;
			public System.Drawing.Image Icon => Properties.Resources.basic_build_32;
			public string Title => "Embedded Project";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new EmbeddedProjectPropertyPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
