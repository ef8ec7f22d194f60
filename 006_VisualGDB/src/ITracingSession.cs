/*
 * A disposable tracing session with a settable GUI host; Start can restart it.
 */
using System;
using VisualGDB.Backend.Subsystems;

public interface ITracingSession : IDisposable
{
	void Start(bool restart = false);
	ITracingGUIHost Host { get; set; }
}
