using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// CMake files opened from disk for editing outside a loaded project (the BSP importer writes
/// find_bsp() and target statements with it): OpenFile(path) opens a file once and gives the same
/// statements on later calls, and every edit of a file is written back to disk at once. StatementFormat is the
/// layout the importer chose for the statements it writes.
/// </summary>
internal class StandaloneCMakeFiles : FileStateProvider, StatementFactory<ArgumentSource, QueryDefinition>
{
	readonly Dictionary<string, ParseContext2> _Files = new Dictionary<string, ParseContext2>(StringComparer.InvariantCultureIgnoreCase);
	readonly Dictionary<string, FileState> _States = new Dictionary<string, FileState>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>The layout of the statements written through this set (arguments per line, indent).</summary>
	public CMakeNode.FormatOptions StatementFormat;

	/// <summary>The statements of the CMake file at the path.</summary>
	public ParseContext2 OpenFile(string path)
	{
		string fullPath = Path.GetFullPath(path);
		if (!_Files.TryGetValue(fullPath, out var file))
			_Files[fullPath] = file = new ParseContext2(this, new SourcedPath(fullPath, PathKind.Local));
		file.NewStatementStyle = StatementFormat;
		return file;
	}

	public FileState GetFileState(SourcedPath file, bool create)
	{
		string path = file.Path;
		if (_States.TryGetValue(path, out var state) && state.IsValid)
			return state;

		string[] lines;
		if (File.Exists(path))
			lines = File.ReadAllLines(path);
		else if (create)
			lines = new string[0];
		else
			return null;

		var buffer = new ConfigEditorOptions.LineBuffer(path, lines);
		buffer.Changed += (s, e) =>
		{
			File.WriteAllLines(buffer.FileName, buffer.Lines);
			buffer.IsModified = false;
		};
		_States[path] = state = new FileState(buffer, 1);
		return state;
	}

	public ContentSnapshot GetSnapshot(SourcedPath file)
	{
		string path = file.Path;
		if (!File.Exists(path))
			return null;
		return new ContentSnapshot(() => File.ReadAllLines(path));
	}

	IStatementContainer<ArgumentSource, QueryDefinition> StatementFactory<ArgumentSource, QueryDefinition>.CreateStatement(string name) => OpenFile(name);
}
