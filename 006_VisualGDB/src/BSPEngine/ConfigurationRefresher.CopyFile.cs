using System;
using System.IO;
using VisualGDB;

namespace BSPEngine
{
	public partial class ConfigurationRefresher
	{
		/// <summary>
		/// Copies a file the BSP provides (the default linker script of a target) into the project
		/// directory, so that the project can change its own copy, and points the setting at the
		/// copy (relative to the project, with forward slashes). A copy that is already there is
		/// kept as it is.
		/// </summary>
		internal static void CopyFileToTargetFolder(ProjectContext3 context, GatedTextValue setting, string sourceFile)
		{
			if (string.IsNullOrEmpty(sourceFile))
				throw new Exception("The BSP of the project does not provide a file to copy");
			if (!File.Exists(sourceFile))
				throw new FileNotFoundException("Missing " + sourceFile, sourceFile);
			string projectDirectory = context?.ProjectDirectory ?? throw new Exception("The project directory is not known");

			string target = Path.Combine(projectDirectory, Path.GetFileName(sourceFile));
			if (!File.Exists(target))
				File.Copy(sourceFile, target);
			setting.EffectiveValue = Path.GetFileName(target);
		}
	}
}
