using System;
using EnvDTE;
using VisualGDB.Common_GUI.Configuration_editors;
using VisualGDB.Common_GUI.WPF;

internal partial class AddInController
{
	/// <summary>The VisualGDB project properties command: edits a project's settings in the project properties window.</summary>
	internal static class GDBProjectProperties
	{
		/// <summary>
		/// Opens the properties window of the project (all its configurations, the active one
		/// selected) as a dialog; with initialPageProvider the page of that provider type is shown
		/// first. A project that cannot be wrapped throws.
		/// </summary>
		public static void ExecuteForProject(AddInController controller, Project project, Type initialPageProvider)
		{
			if (controller == null)
				throw new ArgumentNullException(nameof(controller));
			if (project == null)
				throw new Exception("No project is selected");
			var handle = controller.WrapProject(project, true);
			var model = new MultipleProjectPropertiesEditModel(handle, null);
			// The window owns the model and disposes it when it closes.
			ServiceLocator.ShowDialog(new ProjectPropertiesWindow3(model, initialPageProvider));
		}
	}
}
