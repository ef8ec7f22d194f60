/*
 * Fills a BuildVariableResolver with the named variables a project build uses. Some variables are
 * set to plain values, some are derived from another variable through a transform, and some come
 * from provider callbacks. Valid host settings decide where the source and deploy paths come from.
 * Extra variables from the setup are applied last. The same resolver is returned and also passed
 * back through the out parameter.
 */
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;
using MeldeTia.Tools;

internal partial class ProjectContext4 : ProjectInfo2
{
	BuildVariableResolver BuildVariables(out VariableManager liveVariables, AlternateDebuggerSetup setup)
	{
		var context = new VariableContext();
		context.Owner = this;
		var vars = new BuildVariableResolver(ProjectSettings2.UserDefinedVariables, ProjectSettings2.ImportedPropertySheets);
		liveVariables = vars;
		if (ProjectSettings2.SavedFileName != null)
		{
			var projectDir = Path.GetDirectoryName(ProjectSettings2.SavedFileName);
			vars.SetVariable("ProjectDir", projectDir);
			// These transforms are registered only when the settings have a saved file name, so an
			// unsaved project gets none of the three ProjectDir variables.
			vars.SetTransformedVariable("ProjectDirUnixStyle", BuildVariableResolver.NormalizePath, "ProjectDir");
			vars.SetTransformedVariable("ProjectDirUnixStyleLower", BuildVariableResolver.NormalizeLowerPath, "ProjectDir");
		}
		// An override in BuildInfo wins over the settings' configuration name; if both are null,
		// ConfigurationName is not set.
		var cn = BuildInfo?.ConfigurationNameOverride ?? ProjectSettings2.ConfigurationName;
		if (cn != null)
			vars.SetVariable("ConfigurationName", cn);
		var pn = BuildInfo?.ExplicitPlatformName;
		if (pn != null)
			vars.SetVariable("PlatformName", pn);
		var lsd = HostShortcuts.ProjectName;
		// A null or empty project name falls back to the literal text $(ProjectDir), which names
		// the ProjectDir variable.
		if (string.IsNullOrEmpty(lsd))
			lsd = "$(ProjectDir)";
		vars.SetVariable("LocalSourceDir", lsd);
		// Without valid host settings, SourceDir is the local dir and RemoteSourceDir is converted
		// from LocalSourceDir; with them, both come from the host's project path.
		if (!RemoteHostSettings.IsValid(HostShortcuts.HostSettings))
		{
			vars.SetVariable("SourceDir", lsd);
			vars.SetTransformedVariable("RemoteSourceDir", context.ConvertLocalPath, "LocalSourceDir");
		}
		else
		{
			var rsd = HostShortcuts.ProjectPath;
			vars.SetVariable("RemoteSourceDir", rsd);
			vars.SetVariable("SourceDir", rsd);
			var mapper = HostHelpers.GlobalServices.GetHostSettings(HostShortcuts.HostSettings, HostRoles.SourceSettings.DefaultSettings);
			// LocalSourceDirLxssStyle exists only when a settings mapper is found for the host.
			if (mapper != null)
				vars.SetTransformedVariable("LocalSourceDirLxssStyle", mapper.WindowsPathToWSL, "LocalSourceDir");
		}

		vars.SetVariable("BuildDir", PathResolver.OutputDirectory);
		vars.SetProviderVariable("TargetPath", GetToolPath, false);
		vars.SetTransformedVariable("TargetDir", GetParentDirectory, "TargetPath");
		vars.SetTransformedVariable("TargetFileName", Path.GetFileName, "TargetPath");
		vars.SetTransformedVariable("TargetExtension", Path.GetExtension, "TargetPath");
		vars.SetTransformedVariable("TargetFileNameWithoutExtension", Path.GetFileNameWithoutExtension, "TargetPath");
		
		// The three active-source providers are registered only when a diagnostics source is
		// found, and unlike the toolchain providers they pass true.
		context.Source = HostHelpers.DefaultContext?.ProjectRegistry?.Diagnostics;
		if (context.Source != null)
		{
			vars.SetProviderVariable("ActiveSourcePath", context.GetSourceLocation, true);
			vars.SetProviderVariable("ActiveSourceDir", context.GetMountedPath, true);
			vars.SetProviderVariable("ActiveSourceFileName", context.GetNormalizedPath, true);
		}

		if (RemoteHostSettings.IsValid(HostShortcuts.HostSettings))
			vars.SetVariable("BuildHost", HostShortcuts.HostSettings.HostName);
		if (RemoteHostSettings.IsValid(HostShortcuts.ActiveHostSettings))
		{
			vars.SetVariable("DeployHost", HostShortcuts.ActiveHostSettings.HostName);
			if (BuildInfo is IDELevelProjectInfoForDebugging ips)
			{
				// The count check guards First(); all three conditions must hold for the deploy
				// paths to be taken from the build info.
				if (ips.DeploymentDirectory != null && ips.FirstDependentArtifactIsPrimaryTarget && ips.DependentArtifacts.Count > 0)
				{
					vars.SetVariable("DeployDir", ips.DeploymentDirectory);
					vars.SetVariable("DeployPath", ips.DependentArtifacts.First().DeploymentPath);
				}
				else 
				{
					var dp = extras.InfoText;
					if(string.IsNullOrEmpty(dp))
						dp = DefaultRemoteOutputPath;
					vars.SetVariable("DeployPath", dp);
					vars.SetTransformedVariable("DeployDir", PathHelper.GetUnixDirectoryName, "DeployPath");
				}
			}
			else if (extras is RemoteDebugSession)
			{
				var ExpectedDP = extras.InfoText;
				vars.SetVariable("DeployPath", ExpectedDP);
				vars.SetTransformedVariable("DeployDir", PathHelper.GetUnixDirectoryName, "DeployPath");
			}
		}

		vars.SetProviderVariable("ToolchainDir", context.GetLocation, false);
		vars.SetProviderVariable("ToolchainMake", context.GetMakeProgram, false);
		vars.SetProviderVariable("ToolchainCMake", context.GetCMakeProgram, false);
		vars.SetProviderVariable("ToolchainNinja", context.GetBuildDirectory, false);
		vars.SetProviderVariable("ToolchainID", context.GetToolchainId, false);
		vars.SetProviderVariable("ToolchainVersion", context.GetToolchainVersion, false);
		// ToolchainMakeArgs is always defined, as an empty string.
		vars.SetVariable("ToolchainMakeArgs", "");
		
		var solution = BuildInfo?.SolutionFile;
		if (solution != null)
			try
			{
				vars.SetVariable("SolutionDir", Path.GetDirectoryName(solution));
				vars.SetVariable("SolutionPath", solution);
			}
			catch { }

		// Setup variables are applied after every built-in one; a null setup passes null on to
		// EnsureNotNull.
		foreach (var kv in (setup?.ExtraVariables).EnsureNotNull())
			vars.SetVariable(kv.Key, kv.Value);

		return vars;
	}
}
