using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A CMake file opened for structured editing: each command of the file is an ArgumentSource
/// statement that can be edited in place, and new commands are inserted as text built from a
/// QueryDefinition.
/// </summary>
internal partial class ParseContext2 : StatementSet<ArgumentSource, QueryDefinition>, IStatementContainer<ArgumentSource, QueryDefinition>
{
	public ParseContext2(FileStateProvider owner, SourcedPath path)
		: base(owner, path)
	{
	}

	/// <summary>The layout of the commands inserted into the file; null keeps the layout each command is read with.</summary>
	public CMakeNode.FormatOptions NewStatementStyle;

	/// <summary>Path of the file on disk.</summary>
	public string RawFilePath => fileKey.Path;

	protected override IEnumerable<ArgumentSource> ParseStatements(string[] lines)
	{
		foreach (CMakeNode.CommandNode command in CMakeNode.ReadCommands(fileKey.Path, lines))
			yield return new ArgumentSource(this, command, command.Span, null);
	}

	/// <summary>
	/// The text of a new command, e.g. "set(VAR a b)"; arguments that need it are quoted.
	/// </summary>
	static string FormatCommand(QueryDefinition args)
	{
		if (string.IsNullOrEmpty(args?.correspondingCommand))
			throw new Exception("Missing CMake command name");
		var parts = (args.parameters ?? new string[0]).Where(p => p != null).Select(CMakeNode.QuoteIfNeeded);
		return args.correspondingCommand + "(" + string.Join(" ", parts) + ")";
	}

	/// <summary>
	/// Writes the command before the given line (0-based) of the file and returns its statement.
	/// </summary>
	protected override ArgumentSource CreateStatement(FileState file, QueryDefinition args, int line, out int lineCount)
	{
		string[] text = new[] { FormatCommand(args) };
		ConfigEditorOptions range = file.InsertLines(line, text);
		lineCount = text.Length;

		CMakeNode.CommandNode command = CMakeNode.ReadCommands(fileKey.Path, file.Lines).FirstOrDefault(c => c.Span.Start.Line == line)
			?? throw new Exception("Failed to read back the inserted " + args.correspondingCommand + " statement");
		var statement = new ArgumentSource(this, command, command.Span, range);
		statement.SetStyle(NewStatementStyle);
		return statement;
	}

	public ArgumentSource GetStatement(int index)
	{
		return Statements.ElementAtOrDefault(index);
	}

	/// <summary>
	/// Sequential places the command right after the anchor, or at the start of the file without
	/// one; Parallel appends it after the last command. index is the position of the new
	/// statement among the file's statements.
	/// </summary>
	public ArgumentSource InsertStatement(ExecutionMode mode, ArgumentSource anchor, QueryDefinition args, out int index)
	{
		FileState file = GetCurrentFile() ?? throw new Exception("Cannot edit " + fileKey);

		int line;
		if (mode == ExecutionMode.Sequential)
			line = anchor != null ? anchor.Source.End.Line + 1 : 0;
		else
		{
			ArgumentSource last = Statements.LastOrDefault();
			line = last != null ? last.Source.End.Line + 1 : file.Lines.Length;
		}

		index = Statements.Count(s => s.Source.Start.Line < line);
		return CreateStatement(file, args, line, out int _);
	}
}
