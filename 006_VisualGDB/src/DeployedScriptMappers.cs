using System;

/// <summary>
/// Source path mappers for programs whose scripts are deployed flat into $(DeployDir).
/// </summary>
internal static class DeployedScriptMappers
{
	/// <summary>
	/// Maps Python scripts between the local script directory and $(DeployDir) on the target,
	/// where they are uploaded flat: "&lt;script dir&gt;\a.py" is "$(DeployDir)/a.py" for gdb.
	/// Other files go through the usual mapping.
	/// </summary>
	public class ScriptDirectoryMapper : SourcePathMapper
	{
		readonly string _ScriptDirectory;

		public ScriptDirectoryMapper(string scriptDirectory)
		{
			_ScriptDirectory = scriptDirectory;
		}

		static bool IsScript(string path) => path != null && path.EndsWith(".py", StringComparison.InvariantCultureIgnoreCase);

		public override string MapRemotePath(string s, TargetController client, VariableManager settings, SourceLookupMode purpose = SourceLookupMode.AllowDownload)
		{
			if (IsScript(s))
			{
				string deployDir = settings.ResolveMacros("$(DeployDir)").TrimEnd('/', '\\');
				// Only files directly under $(DeployDir) are scripts of the local directory.
				if (s.StartsWith(deployDir + "/") && s.IndexOf('/', deployDir.Length + 1) == -1)
					return (settings.ResolveMacros(_ScriptDirectory).TrimEnd('/', '\\') + "\\" + s.Substring(deployDir.Length + 1)).Replace('/', '\\');
			}
			return base.MapRemotePath(s, client, settings, purpose);
		}

		public override string MapLocalPath(string localPath, VariableManager settings)
		{
			if (IsScript(localPath))
			{
				string scriptDir = settings.ResolveMacros(_ScriptDirectory).TrimEnd('/', '\\');
				string normalized = localPath.Replace('/', '\\');
				if (normalized.StartsWith(scriptDir.Replace('/', '\\') + "\\", StringComparison.InvariantCultureIgnoreCase))
					return settings.ResolveMacros("$(DeployDir)").TrimEnd('/', '\\') + "/" + normalized.Substring(scriptDir.Length + 1).Replace('\\', '/');
			}
			return base.MapLocalPath(localPath, settings);
		}
	}
}
