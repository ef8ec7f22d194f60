using System;

/// <summary>
/// Called when a debug session has been prepared for the engine: with the session, or with null
/// and the exception that stopped it.
/// </summary>
public delegate void CompletionCallback(DebugSession session, Exception exceptionRaisedOnMainThread);
