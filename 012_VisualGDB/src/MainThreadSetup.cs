using System;
using Microsoft.VisualStudio.Shell;

/// <summary>Checks made by the package's start-up code, which must run on the IDE's main thread.</summary>
internal static class MainThreadSetup
{
	/// <summary>Throws when called from another thread than the IDE's main thread.</summary>
	public static void EnsureMainThread()
	{
		if (!ThreadHelper.CheckAccess())
			throw new InvalidOperationException("The package must be initialized on the main thread");
	}
}
