using System;

/// <summary>
/// Runner handed out by IBuildStepHost.GetEnvironment for one project context: it builds and cleans
/// the project and may offer a makefile updater. Dispose it when the build is over.
/// </summary>
public interface BuildRunner : IDisposable
{
	/// <summary>Builds the project (everything again with <paramref name="rebuildAll"/>); false when the build fails or is cancelled.</summary>
	bool Build(bool rebuildAll, System.Threading.EventWaitHandle cancelRequested);

	/// <summary>Removes what the build made; false when the clean fails or is cancelled.</summary>
	bool Clean(System.Threading.EventWaitHandle cancelRequested);
}
