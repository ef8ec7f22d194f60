/*
 * Keeps gdb console lines in memory: AddLine appends each one as a record, and ExportContents
 * returns that same list, not a copy.
 */
using System;
using System.Collections.Generic;

internal class GdbConsoleLog : IContentExporter
{
	public List<VisualGDB.Add_In.GDBConsoleTextBox.GDBLine> ExportContents()
	{
		return Lines;
	}

	public void AddLine(GdbSession session, ToggleState direction, TokenKind type, string rawLine, object senderTag, DateTime timestamp)
	{
		// The raw text also fills UnescapedLine unchanged; session and senderTag are not stored.
		Lines.Add(new VisualGDB.Add_In.GDBConsoleTextBox.GDBLine() { Direction = direction, RawLine = rawLine, UnescapedLine = rawLine, Timestamp = timestamp, Type = type });
	}

	public List<VisualGDB.Add_In.GDBConsoleTextBox.GDBLine> Lines = new List<VisualGDB.Add_In.GDBConsoleTextBox.GDBLine>();
}
