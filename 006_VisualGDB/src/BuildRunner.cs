using System;

/// <summary>
/// Runner handed out by IBuildStepHost.GetEnvironment for one project context: it builds and cleans
/// the project and may offer a makefile updater. Dispose it when the build is over.
/// </summary>
public interface BuildRunner : IDisposable
{
}
