using System;
using System.Collections.Generic;

/// <summary>
/// The value of the read-only arduino_cflags statement as the statement editors see it: one
/// unnamed entry holding the single compiler flags that the board's flag lines split into (the
/// first flag line is kept as the statement's text). The flags come from the board definition,
/// so they cannot be set.
/// </summary>
internal class FlagsEntrySet : ArgumentModel.IEntrySet, ArgumentModel.IArrayHolder, ArgumentModel.IListValues
{
	public readonly string FirstEntry;
	readonly string[] _Flags;

	public FlagsEntrySet(string firstEntry, string[] flags)
	{
		FirstEntry = firstEntry;
		_Flags = flags ?? new string[0];
	}

	public IEnumerable<StatementBase> Items => new StatementBase[0];

	public IEnumerable<KeyValuePair<string, ArgumentModel.IListValues>> Pairs => new[] { new KeyValuePair<string, ArgumentModel.IListValues>(null, this) };

	public ArgumentModel.IListValues FindEntry(string name, bool required = true)
	{
		if (string.IsNullOrEmpty(name))
			return this;
		if (required)
			throw new Exception("The arduino_cflags statement has no sub-property " + name);
		return null;
	}

	public string[] Values
	{
		get => (string[])_Flags.Clone();
		set => throw new NotSupportedException("The arduino_cflags flags come from the board definition and cannot be edited");
	}

	public string[] Defaults => (string[])_Flags.Clone();

	public override string ToString() => FirstEntry ?? string.Join(" ", _Flags);
}
