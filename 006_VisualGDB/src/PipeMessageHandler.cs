/*
 * Declares a callback type that receives a session's text line with an error flag, a wait handle
 * and a timeout, and reports through the by-reference handled flag whether it consumed the line.
 */
using System;
using System.Threading;

public delegate void PipeMessageHandler(GdbSession session, string text, bool isError, EventWaitHandle doneEvent, TimeSpan timeout, ref bool handled);
