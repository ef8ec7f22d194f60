/*
 * Represents one statement of a text file, holding its parsed form together with the range it came
 * from, and writes it back by replacing the lines of an edit range obtained from the owning file.
 * An edit goes through ApplyEdit, which raises ChangedWithArgs and then either lets the file queue
 * the statement for a batch or writes it at once through Flush. When the file changes, Stop
 * rereads and reparses the range. Pause marks the statement as part of an old parse, so that later
 * edits throw.
 */
using System;

/// <summary>
/// A statement of a file that can be edited and written back to its line range.
/// </summary>
internal abstract class EditableStatement<_RawStatementType, _FileType> : IDeviceRunner, StatementBase
	where _FileType : IFileHandle
{
	public readonly _FileType File;
	readonly TextRange _Source;
	protected _RawStatementType rawStatement;
	bool _Deleted;
	bool _Dirty;
	ConfigEditorOptions _EditRange;
	/// <summary>
	/// Set when the range was passed to the constructor. Such a range is never acquired again, so
	/// losing it is an error.
	/// </summary>
	bool _EditRangeFixed;
	bool _Obsolete;
	bool _SkipWriting;

	public abstract string Text { get; }

	protected abstract string[] GetLines();

	protected abstract _RawStatementType ParseStatement(string[] lines, int firstLine);

	public TextRange Source => _Source;

	protected ConfigEditorOptions EnsureEditRange()
	{
		if (_Obsolete)
			throw new Exception(string.Format("Cannot edit the old generation of the {0} statement after reparsing the file", rawStatement));

		// The range is reused only while the file still owns it. Otherwise a new range is derived
		// from the current file state for the original source range.
		if (!File.OwnsRange(_EditRange))
		{
			if (_EditRangeFixed)
				throw new Exception("Editable range was invalidated before the statement finished editing");

			FileState file = File.GetCurrentFile();
			_EditRange = file.GetEditRange(Source);
		}
		return _EditRange;
	}

	public override string ToString()
	{
		if (rawStatement == null)
			return null;
		return rawStatement.ToString();
	}

	public virtual Command2 Context => null;

	public EditableStatement(_FileType file, _RawStatementType rawStatement, TextRange source, ConfigEditorOptions editRange)
	{
		File = file;
		_Source = source;
		this.rawStatement = rawStatement;
		if (editRange != null)
		{
			_EditRange = editRange;
			_EditRangeFixed = true;
		}
	}

	protected void MarkDirty(bool resetSkipWriting = true)
	{
		_Dirty = true;
		if (resetSkipWriting)
			SkipWriting = false;
	}

	public bool IsValid => !_Obsolete;

	public bool SkipWriting
	{
		get
		{
			return _SkipWriting;
		}
		set
		{
			_SkipWriting = value;
			_Dirty = true;
		}
	}

	public void ApplyEdit(object data)
	{
		if (_Deleted)
			throw new Exception("The CMake statement has been deleted");

		ChangedWithArgs?.Invoke(this, new StatementEventArgs { Data = data });

		if (File.TryMarkDirty(this))
			return;
		Flush();
	}

	internal void Flush()
	{
		// Nothing is written unless an edit, MarkDirty or a SkipWriting change happened since the
		// last flush or reparse.
		if (!_Dirty)
			return;

		var range = EnsureEditRange();
		// SkipWriting empties the range instead of writing the statement's lines, so the text
		// loses the statement while the object remains.
		if (_SkipWriting)
			range.SetLines(new string[0]);
		else
			range.SetLines(GetLines());
		_Dirty = false;
	}

	public void Delete()
	{
		_Deleted = true;
		var range = EnsureEditRange();
		range.Remove(true);
	}

	public event EventHandler Changed;

	public event EventHandler<StatementEventArgs> ChangedWithArgs;

	public void Pause()
	{
		_Obsolete = true;
	}

	/// <summary>
	/// Called by the owning file when its outermost batch ends, which writes out the queued edit.
	/// </summary>
	void IDeviceRunner.Start()
	{
		Flush();
	}

	IScopedSession StatementBase.Owner => (IScopedSession)File;

	/// <summary>A statement parsed from its own file was written there, not taken over from a BSP.</summary>
	string StatementBase.OriginalBSP => null;

	public virtual void Stop()
	{
		if (_SkipWriting)
			return;

		// A statement with a queued edit keeps its in-memory form, so the reparse does not
		// overwrite the unsaved change.
		if (_Dirty && File.IsDirty(this))
			return;

		var range = EnsureEditRange();
		string[] lines = range.ReadLines();
		// The range's lines and its first line are handed to the subclass to rebuild the raw
		// statement.
		rawStatement = ParseStatement(lines, range.FirstLine);
		_Dirty = false;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public class StatementEventArgs : EventArgs
	{
		public object Data;
	}
}
