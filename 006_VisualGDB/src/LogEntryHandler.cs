/*
 * Handlers get one gdb session log entry, its kind, text, tag and time.
 */
using System;

public delegate void LogEntryHandler(GdbSession session, ToggleState state, TokenKind kind, string text, object tag, DateTime time);
