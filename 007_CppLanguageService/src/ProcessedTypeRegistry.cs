/*
 * Records buffer edits so that a span can be checked for being untouched, and keeps a lock-guarded
 * set of names marked as processed.
 */
using System.Collections.Generic;

class ProcessedTypeRegistry
{
	public void ApplyChange(Microsoft.VisualStudio.Package.Source buffer, ISourceText change)
	{
		tracker.RecordEdit(change.Start, change.OldEnd, change.NewEnd);
	}

	public bool Matches(SourceSpan span)
	{
		return tracker.IsUnchanged(span.Start, span.End);
	}

	public void MarkProcessed(CallGraph.IdentifierName name)
	{
		// Only the key matters: every stored value is true, and IsProcessed checks presence alone.
		lock (operations)
			operations[name.Name] = true;
	}

	public bool IsProcessed(string mName)
	{
		lock (operations)
			return operations.ContainsKey(mName);
	}

	SourceChangeTracker tracker = new SourceChangeTracker();
	Dictionary<string, bool> operations = new Dictionary<string, bool>();
}
