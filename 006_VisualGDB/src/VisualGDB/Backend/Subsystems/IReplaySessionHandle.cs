/*
 * Tells whether a replay session is active, raises Stopped, and is released through Dispose.
 */
using System;

namespace VisualGDB.Backend.Subsystems
{
	public interface IReplaySessionHandle : IDisposable
	{
		bool IsActive { get; }
		event EventHandler Stopped;
	}
}
