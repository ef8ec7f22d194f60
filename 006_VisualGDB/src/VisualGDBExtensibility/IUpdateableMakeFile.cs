using System;
using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A project's make file opened for bringing its source lists up to date with the project.
	/// Disposing it ends the update.
	/// </summary>
	public interface IUpdateableMakeFile : IDisposable
	{
		/// <summary>
		/// Reports what the update does and what it could not do.
		/// </summary>
		event BasicLineHandler DiagnosticLineReceived;

		bool SupportsProjectReferences { get; }
		bool SupportsExcludedSources { get; }

		/// <summary>
		/// Rewrites the file only when its lists differ from the given ones; returns whether it did.
		/// </summary>
		bool UpdateIfNeeded(List<string> allSourceFiles, List<string> excludedSourceFiles, List<object> explicitlyAddedReferencedProjects, List<string> allExcludedFiles);
	}
}
