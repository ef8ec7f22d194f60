using System;

/// <summary>
/// Receives one line of a shell session's console: its kind, whether it went in or out, the text,
/// whether the program itself sent the command, and when the line was seen.
/// </summary>
public delegate void XsctLineHandler(TokenKind lineType, ToggleState direction, string line, bool isInternalCommand, DateTime timestamp);
