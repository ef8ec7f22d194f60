using System;

/// <summary>
/// A scope of the build log opened for one tool run (see IBuildCommandRunner.CreateContext).
/// Disposing it ends the scope; Tag holds what a log sink caches for the scope and is disposed
/// with it.
/// </summary>
public interface BuildScopeBase : IDisposable
{
	IDisposable Tag { get; set; }
}
