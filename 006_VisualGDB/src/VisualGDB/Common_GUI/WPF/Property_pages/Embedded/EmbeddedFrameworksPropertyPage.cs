/*
 * Edits the list of referenced framework IDs. The list is stored in the profile of the embedded
 * project subsystem, not in the settings object passed to Import and Export. Both methods reach
 * the profile through the Subsystem property, and Export saves the profile file only when the
 * list's text has changed.
 */
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The frameworks (BSP libraries) the embedded project references. They are kept in the
	/// project's embedded profile, so a changed list is written back to the profile file.
	/// </summary>
	internal class EmbeddedFrameworksPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _Frameworks;

		public EmbeddedFrameworksPropertyPage()
		{
			AddHeading("Embedded Frameworks");
			_Frameworks = AddText("Referenced framework IDs, one per line:", true);
			AddNote("The list is stored in the project's embedded profile.");
		}

		/// <summary>
		/// Looked up from the project context on every read; null when there is no context or when
		/// the subsystem found is not an EmbeddedProjectSubsystem.
		/// </summary>
		EmbeddedProjectSubsystem Subsystem => ProjectContext?.GetSubsystemByKind(SubsystemKind.b) as EmbeddedProjectSubsystem;

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var profile = Subsystem?.Profile;
			IsEnabled = profile != null;
			_Frameworks.Text = JoinLines(profile?.ReferencedFrameworks);
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var subsystem = Subsystem;
			if (subsystem?.Profile == null)
				return;
			var frameworks = GetLines(_Frameworks);
			// Comparing the joined text avoids rewriting the profile file when the user changed
			// nothing; a list whose lines read the same counts as unchanged.
			if (JoinLines(frameworks) == JoinLines(subsystem.Profile.ReferencedFrameworks))
				return;
			subsystem.Profile.ReferencedFrameworks = frameworks;
			// The new list is assigned first so that SaveProfile writes it to the file.
			subsystem.SaveProfile();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200020;
			public System.Drawing.Image Icon => Properties.Resources.lightbulb32;
			public string Title => "Embedded Frameworks";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new EmbeddedFrameworksPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
