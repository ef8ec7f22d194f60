/*
 * Edits five lists of custom actions kept in the project's build customization settings. The
 * constructor makes one editor per stage. Import loads each list into its editor, and Export
 * replaces each list with the editor's contents. Both go through GetSettings, which supplies the
 * settings object, and Stub creates the page and hands it the project context.
 */
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI.WPF.CustomActions;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The custom actions of building and cleaning: what runs before the sources are synchronized,
	/// before and after the build, and before and after cleaning.
	/// </summary>
	internal class BuildCustomizationPropertyPage : ActionListPageBase
	{
		readonly CustomActionListEditor _PreSync, _PreBuild, _PostBuild, _PreClean, _PostClean;

		public BuildCustomizationPropertyPage()
		{
			_PreSync = AddActionList("Before synchronizing the sources");
			_PreBuild = AddActionList("Before building");
			_PostBuild = AddActionList("After building");
			_PreClean = AddActionList("Before cleaning");
			_PostClean = AddActionList("After cleaning");
		}

		static BuildCustomizationSettings GetSettings(object settingsObject)
		{
			var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			// Creates and stores an empty BuildCustomizationSettings when none exists, so Import
			// and Export never see null; Import therefore also adds it to the settings object.
			return settings.CustomBuild ?? (settings.CustomBuild = new BuildCustomizationSettings());
		}

		protected override void Import(object settingsObject)
		{
			var custom = GetSettings(settingsObject);
			Load(_PreSync, custom.PreSyncActions);
			Load(_PreBuild, custom.PreBuildActions);
			Load(_PostBuild, custom.PostBuildActions);
			Load(_PreClean, custom.PreCleanActions);
			Load(_PostClean, custom.PostCleanActions);
		}

		protected override void Export(object settingsObject, IProjectServiceHost host)
		{
			var custom = GetSettings(settingsObject);
			// Every list is overwritten, including stages the user did not touch, so the settings
			// always mirror the five editors.
			custom.PreSyncActions = Save(_PreSync);
			custom.PreBuildActions = Save(_PreBuild);
			custom.PostBuildActions = Save(_PostBuild);
			custom.PreCleanActions = Save(_PreClean);
			custom.PostCleanActions = Save(_PostClean);
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x280000;
			public System.Drawing.Image Icon => Properties.Resources.custom_build_32;
			public string Title => "Custom build steps";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new BuildCustomizationPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
