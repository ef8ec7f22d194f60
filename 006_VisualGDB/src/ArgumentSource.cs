using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One CMake command of a CMakeLists.txt file that the structured property editors read and
/// change, e.g. "add_executable(app main.c)" or "source_group(Sources FILES a.c)". Changes to its
/// arguments are written back over the command's own lines in its original layout, when
/// ApplyEdit is called or when the file's edit block closes.
/// </summary>
internal class ArgumentSource : EditableStatement<CMakeNode.CommandNode, ParseContext2>
{
	/// <summary>The arguments of the command; changing them marks the command for writing.</summary>
	public class ArgumentList : IEnumerable<CMakeNode>
	{
		readonly ArgumentSource _Owner;

		internal ArgumentList(ArgumentSource owner)
		{
			_Owner = owner;
		}

		List<CMakeNode> Items => _Owner.rawStatement?.Arguments ?? new List<CMakeNode>();

		public int Count => Items.Count;

		public CMakeNode this[int index]
		{
			get { return Items[index]; }
			set
			{
				Items[index] = value ?? throw new ArgumentNullException(nameof(value));
				_Owner.OnArgumentsChanged();
			}
		}

		/// <summary>Appends <paramref name="text"/> as a new argument, quoted where CMake needs it.</summary>
		public CMakeNode.TokenNode Add(string text)
		{
			var token = new CMakeNode.TokenNode(text, true);
			Items.Add(token);
			_Owner.OnArgumentsChanged();
			return token;
		}

		public void RemoveAt(int index)
		{
			Items.RemoveAt(index);
			_Owner.OnArgumentsChanged();
		}

		/// <summary>
		/// Removes every argument whose value is <paramref name="value"/>; returns the index of the
		/// first one removed, or -1 when there was none.
		/// </summary>
		public int RemoveValue(string value)
		{
			var items = Items;
			int first = -1;
			for (int i = items.Count - 1; i >= 0; i--)
			{
				if (items[i].Content == value)
				{
					items.RemoveAt(i);
					first = i;
				}
			}
			if (first >= 0)
				_Owner.OnArgumentsChanged();
			return first;
		}

		/// <summary>Inserts <paramref name="text"/> as a new argument at the index, quoted where CMake needs it.</summary>
		public CMakeNode.TokenNode InsertValue(int index, string text)
		{
			var token = new CMakeNode.TokenNode(text, true);
			var items = Items;
			items.Insert(Math.Max(0, Math.Min(index, items.Count)), token);
			_Owner.OnArgumentsChanged();
			return token;
		}

		/// <summary>Replaces all arguments with <paramref name="arguments"/>.</summary>
		public void Assign(IEnumerable<CMakeNode> arguments)
		{
			var items = Items;
			items.Clear();
			items.AddRange(arguments ?? Enumerable.Empty<CMakeNode>());
			_Owner.OnArgumentsChanged();
		}

		/// <summary>See Assign.</summary>
		public void ReplaceAll(IEnumerable<CMakeNode> arguments) => Assign(arguments?.ToList());

		public IEnumerator<CMakeNode> GetEnumerator() => Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	readonly ArgumentList _Arguments;
	CMakeNode.FormatOptions _Style;

	public ArgumentSource(ParseContext2 file, CMakeNode.CommandNode statement, TextRange source, ConfigEditorOptions editRange = null)
		: base(file, statement, source, editRange)
	{
		_Arguments = new ArgumentList(this);
		_Style = statement?.DetectStyle();
	}

	/// <summary>The command's name as written (e.g. "add_library").</summary>
	public string Name => rawStatement?.Name;

	public ArgumentList Arguments => _Arguments;

	/// <summary>True when the command is <paramref name="command"/> (CMake command names ignore case).</summary>
	public bool IsCommand(string command) => string.Equals(Name, command, StringComparison.InvariantCultureIgnoreCase);

	/// <summary>True when the command is a set() of the variable (its first argument).</summary>
	public bool IsSetStatementFor(string variable) => IsCommand("set") && Arguments.Count > 0 && Arguments[0].Content == variable;

	/// <summary>
	/// The if() statement the command is nested in (the innermost one); null for a command that
	/// runs unconditionally at the top level of its file.
	/// </summary>
	public ArgumentSource Condition
	{
		get
		{
			var open = new Stack<ArgumentSource>();
			foreach (var statement in File.Statements)
			{
				if (ReferenceEquals(statement, this))
					return open.Count > 0 ? open.Peek() : null;
				string name = statement.Name?.ToLowerInvariant();
				if (name == "if")
					open.Push(statement);
				else if (name == "endif" && open.Count > 0)
					open.Pop();
			}
			return null;
		}
	}

	/// <summary>The zero-based line the command starts on; matched against backtrace lines.</summary>
	public int Revision => Source.Start.Line;

	public override string Text => rawStatement?.ToString();

	public void Commit(object data) => ApplyEdit(data);

	void OnArgumentsChanged() => MarkDirty();

	/// <summary>Gives a newly written command the layout its file uses for new commands.</summary>
	internal void SetStyle(CMakeNode.FormatOptions style)
	{
		if (style != null)
			_Style = style;
	}

	/// <summary>The command in the layout it was read with (indentation, arguments per line).</summary>
	protected override string[] GetLines()
	{
		if (rawStatement == null)
			return new string[0];
		var writer = new CMakeNode.FormatWriter(_Style ?? (_Style = rawStatement.DetectStyle()));
		rawStatement.WriteTo(writer);
		return writer.GetLines();
	}

	protected override CMakeNode.CommandNode ParseStatement(string[] lines, int firstLine)
	{
		var statement = TokenizerFactory.Tokenize(File?.ToString(), lines, firstLine).ReadFirstToken(firstLine)
			?? throw new Exception(string.Format("Failed to reparse statement at {0}:{1}", File, firstLine + 1));
		_Style = statement.DetectStyle();
		return statement;
	}
}
