using System;

/// <summary>
/// User-interface services of the hosting IDE that the core can ask for.
/// </summary>
public interface IPlatformUI
{
	/// <summary>
	/// Detaches the IDE's raw terminal (so that a tool run meanwhile gets no console of its own
	/// attached) until the returned object is disposed; reason may name the operation.
	/// </summary>
	IDisposable WithDetachedTerminal(string reason);
}
