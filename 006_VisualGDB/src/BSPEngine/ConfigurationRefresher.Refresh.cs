using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio;

namespace BSPEngine
{
	public partial class ConfigurationRefresher
	{
		/// <summary>
		/// Writes again the configuration files that the project's referenced frameworks generate
		/// (with the device's $$NAME$$ variables, the frameworks' own system variables and the
		/// extra variables given, which win) and adds the new ones to the project's source or
		/// header folder. With throwOnError false a failure is logged and no file is reported.
		/// Returns the paths of the files written.
		/// </summary>
		public IEnumerable<string> RefreshConfiguration(IProjectConfiguration project, IProjectEditContext editContext, bool throwOnError, Dictionary<string, string> extraVariables, Dictionary<string, string> frameworkParameters)
		{
			try
			{
				var frameworks = ResolveFrameworks().ToArray();
				if (!frameworks.Any(fw => fw.GeneratedConfigurationFiles != null || fw.GeneratedConfigurationFragments != null))
					return new string[0];

				string projectDir = _Context?.ProjectDirectory ?? (editContext?.FullProjectPath == null ? null : Path.GetDirectoryName(editContext.FullProjectPath));
				if (projectDir == null)
					throw new Exception("The project directory is not known");

				var variables = Target?.BuildSystemDictionary(new SystemDirectories()) ?? new Dictionary<string, string>();
				foreach (var fw in frameworks)
					foreach (var v in fw.AdditionalSystemVars ?? new SysVarEntry[0])
						variables[v.Key] = v.Value;
				foreach (var kv in extraVariables ?? new Dictionary<string, string>())
					variables[kv.Key] = kv.Value;

				var parameters = frameworkParameters ?? VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(Frameworks?.Config) ?? new Dictionary<string, string>();
				var written = GenerateConfigurationFiles(projectDir, frameworks, variables, parameters).ToArray();

				if (editContext != null)
				{
					foreach (var path in written)
					{
						string relativePath = path.Substring(projectDir.Length).TrimStart('\\', '/');
						if (editContext.ContainsFileWithName(Path.GetFileName(relativePath)))
							continue;
						if (ProjectBase.IsSourceFile(relativePath))
							editContext.CategorizedFolders.Sources.AddFile(relativePath, null, false);
						else if (ProjectBase.IsHeaderFile(relativePath))
							editContext.CategorizedFolders.Headers.AddFile(relativePath, null, false);
					}
				}
				return written;
			}
			catch (Exception ex)
			{
				if (throwOnError)
					throw;
				Logger.ErrorLog.LogException(ex, "Failed to refresh the configuration files");
				return new string[0];
			}
		}
	}
}
