using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio;
using MeldeTia.Tools;

namespace BSPEngine
{
	public partial class ConfigurationRefresher
	{
		/// <summary>
		/// Adds a test framework's extra files to a project folder. Each path has its $$...$$
		/// variables expanded (pathVariables first, the framework's own variables over them); a
		/// file with a condition is added only when the condition holds for those variables. A
		/// full path is added relative to baseDirectory; one that is still relative (an MSBuild
		/// macro path such as $(TESTFW_BASE)/...) is added as it is.
		/// </summary>
		public static void AddTestFrameworkFiles(IProjectFolderEditContext folder, Dictionary<string, string> pathVariables, string[] files, string baseDirectory, FileCondition[] conditions, Dictionary<string, string> frameworkVariables)
		{
			if (folder == null || files == null)
				return;

			foreach (var file in files)
			{
				var condition = conditions?.FirstOrDefault(c => c.FilePath == file)?.ConditionToInclude;
				if (condition != null && !condition.IsTrue(pathVariables, frameworkVariables))
					continue;

				string expanded = VariableHelper.ExpandVariables(file, pathVariables, frameworkVariables);
				if (Path.IsPathRooted(expanded) && baseDirectory != null)
					expanded = PathUtils.GetRelativePath(baseDirectory, expanded);
				folder.AddFile(expanded);
			}
		}
	}
}
