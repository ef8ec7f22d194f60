using System;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// Checks that the debug engine's COM objects are used on the IDE's main thread: the engine's
/// objects are created and compared there, and a call from another thread is a programming
/// error. The scope argument names the settings scope of a session when there is one.
/// </summary>
internal static class ComGuard
{
	/// <summary>Throws when called from a thread other than the IDE's main thread.</summary>
	public static void EnsureMainThread(ComScope scope)
	{
		if (!ThreadHelper.CheckAccess())
			throw new InvalidOperationException("This debugger object can only be used on the main thread");
	}

	public static void Verify(ComScope scope)
	{
		EnsureMainThread(scope);
	}

	public static void Check(ComScope scope)
	{
		EnsureMainThread(scope);
	}

	public static void a(ComScope scope)
	{
		EnsureMainThread(scope);
	}
}
