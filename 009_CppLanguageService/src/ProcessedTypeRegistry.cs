/*
 * Records buffer edits so a source range can be checked as still unchanged, and keeps a locked set
 * of symbol names already processed.
 */
using ZalmeZa;
using System.Collections.Generic;

internal class ProcessedTypeRegistry
{
	public void RefreshTag(ITextBuffer buffer, TextChange change)
	{
		adornments.RecordEdit(change.Start, change.OldEnd, change.NewEnd);
	}

	public bool IsValidRange(SourceRange range)
	{
		return adornments.IsRangeUnchanged(range.Start, range.End);
	}

	public void MarkProcessed(DebugData.SymbolInfo symbol)
	{
		lock (processed)
		{
			// Only the key matters; IsProcessed never reads the stored value.
			processed[symbol.Name] = true;
		}
	}

	public bool IsProcessed(string name)
	{
		lock (processed)
		{
			return processed.ContainsKey(name);
		}
	}

	private AdornmentSet adornments = new AdornmentSet();
	private Dictionary<string, bool> processed = new Dictionary<string, bool>();
}
