using System.Linq;
using GalleRio;
using GalleRio.CppEngine;
using ZalmeZa.Commands;

internal partial class ProjectContextInfo
{
	/// <summary>
	/// Fixes the IntelliSense profile for the platform the project builds on: empty flags left by
	/// splitting empty flag lists are dropped, and for a project built on a remote host the
	/// Windows path separators of include paths (-I) become the host's forward slashes.
	/// </summary>
	public void ApplyPlatformFixes(JalsaVioProfile profile, ICppLanguageService loader)
	{
		if (profile == null)
			return;
		bool remote = RemoteHostSettings.IsValid(DefaultRemoteHost);

		CompilerFlagChunkForJalsaVio Fix(CompilerFlagChunkForJalsaVio chunk) =>
			chunk == null ? null : new CompilerFlagChunkForJalsaVio(chunk.Flags
				.Where(f => !string.IsNullOrEmpty(f))
				.Select(f => remote && f.StartsWith("-I") ? f.Replace('\\', '/') : f));

		profile.DefaultCFLAGS = Fix(profile.DefaultCFLAGS);
		profile.DefaultCXXFLAGS = Fix(profile.DefaultCXXFLAGS);
		foreach (var fc in profile.PerFileConfigurations ?? new JalsaVioProfile.PerFileConfiguration[0])
			if (fc.CompilerArgumentsOverride != null)
				fc.CompilerArgumentsOverride = new CompilerFlagsForJalsaVio(fc.CompilerArgumentsOverride.Sets.Select(Fix).ToArray());
		if (remote)
			loader?.ReportLogLine(false, "Include paths of " + profile.ProjectPath + " use the remote host's path separators.");
	}
}
