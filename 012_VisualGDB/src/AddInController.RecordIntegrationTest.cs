using System.Linq;
using EnvDTE;
using VisualGDB.Backend.Embedded.IntegrationTests;

internal partial class AddInController
{
	/// <summary>
	/// The "record new test" action of the integration test set editor: a new, empty test is
	/// appended to the test set file and the project is started under the debugger, so that the
	/// steps of the debug session can be recorded into it.
	/// </summary>
	internal static class RecordIntegrationTest
	{
		/// <summary>Adds a new test named "Test N" to the test set file, saves it, and starts debugging the project.</summary>
		public static void DoExecute(AddInController controller, Project project, string testSetFile)
		{
			var testSet = BSPEngine.XmlTools.LoadObject<VisualGDBTestSet>(testSetFile) ?? new VisualGDBTestSet();
			int number = testSet.Tests.Count + 1;
			while (testSet.Tests.Any(t => t.Name == "Test " + number))
				number++;
			testSet.Tests.Add(new VisualGDBTestSet.EmbeddedIntegrationTest { Name = "Test " + number });
			BSPEngine.XmlTools.SaveObject(testSet, testSetFile);
			ServiceLocator.TestSetFiles.NotifySaved(testSetFile);

			// The project becomes the startup project so the debug session that records the test runs it.
			var dte = project.DTE;
			dte.Solution.SolutionBuild.StartupProjects = project.UniqueName;
			dte.Debugger.Go(false);
		}
	}
}
