using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// The definition behind the read-only arduino_cflags statement of an Arduino project: the flag
/// lines that the board and platform give (Entries; the statement shows the first one) and the
/// single flags they split into. It stands as the owner of the statement that shows it, the way
/// a file's statement set owns the statements parsed from the file; its values are fixed when it
/// is made, so there is nothing to re-read and no edit to batch.
/// </summary>
internal class FlagsDefinition : IScopedSession
{
	readonly string _Name;

	public readonly string[] Entries;
	public readonly string[] Flags;

	public FlagsDefinition(string name, IEnumerable<string> entries)
	{
		_Name = name;
		Entries = (entries ?? Enumerable.Empty<string>()).Where(e => !string.IsNullOrWhiteSpace(e)).ToArray();
		Flags = Entries.SelectMany(SizeFormatter.SplitCommandLine).ToArray();
	}

	public string SessionName => _Name;

	/// <summary>
	/// The values were computed when the definition was made, so opening it again changes
	/// nothing.
	/// </summary>
	public void Open()
	{
	}

	/// <summary>
	/// The statement is read-only (saving it throws), so a batch has nothing to flush at its end.
	/// </summary>
	public IDisposable Begin() => new ActionDisposable(null);

	public void Dispose()
	{
	}

	public override string ToString() => _Name + ": " + string.Join(" ", Flags);
}
