// Stand-in for the code engine's compiled-unit payload: the serialized result of parsing one
// translation unit (its named symbols, the parser's entity ranges and their lexemes) that the
// native code engine stores in its index and hands out through INativeProjectEngine.ReadPayload.
// The engine that writes this format, and so its reader, is not part of this tree. Deserialize
// refuses with NotSupportedException, which the callers report as an engine failure.
using System;
using System.Collections.Generic;

public class CompiledUnit
{
	/// <summary>A named symbol of the unit: its name and the path of the file that declares it.</summary>
	public class Terminal
	{
		public string Name;
		public string Path;

		public override string ToString() => Name;
	}

	/// <summary>How a parsed entity is shown (as an identifier, a block, a statement...).</summary>
	public class Lexeme
	{
		public LanguageTokenType TokenType;
	}

	public static class ParserTables
	{
		/// <summary>
		/// One parsed entity: the index of its terminal and lexeme, its first and last line, its
		/// start (gdi) and end (a) offsets in the source text, and its engine-side ID (f).
		/// </summary>
		public class Rule2
		{
			public int Index;
			public int FirstLine;
			public int LastLine;
			public int gdi;
			public int a;
			public uint f;
			/// <summary>The column the rule's text starts at on its first line.</summary>
			public int Column;
		}
	}

	/// <summary>The unit's entity table: its entities in source order (d).</summary>
	public class EntityTable
	{
		public readonly List<ParserTables.Rule2> d = new List<ParserTables.Rule2>();
	}

	public readonly Dictionary<string, Terminal> Terminals = new Dictionary<string, Terminal>();
	readonly List<Terminal> _TerminalsByIndex = new List<Terminal>();
	readonly List<Lexeme> _Lexemes = new List<Lexeme>();
	public readonly EntityTable x = new EntityTable();

	public Terminal GetTerminal(int index) => _TerminalsByIndex[index];

	public Lexeme GetLexeme(int index) => _Lexemes[index];

	public static CompiledUnit Deserialize(byte[] payload)
	{
		if (payload == null)
			throw new ArgumentNullException(nameof(payload));
		throw new NotSupportedException("Reading the code engine's compiled-unit payloads is not part of this C++ engine");
	}
}
