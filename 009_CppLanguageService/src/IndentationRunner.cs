using System;
using System.Collections.Generic;
using CppEngine.Statements;
using ZalmeZa;

/// <summary>
/// Reads C/C++ tokens (CodeModel.CodeNode) into the statements of the statement formatter:
/// blocks, if/else chains, loops, switches, try/catch, namespace and extern blocks, type and
/// function definitions, declarations with braced initializers, labels and plain statements
/// (up to their ';'). Reading may stop at an end position (t); the hint sees every token read.
/// </summary>
internal class IndentationRunner : IDisposable
{
	/// <summary>Called with each token the runner reads, in order.</summary>
	public delegate void RunnerHint(CodeModel.CodeNode node);

	/// <summary>Reading stops at the end position given to the constructor (when there is one).</summary>
	public bool StopAtEnd;

	/// <summary>
	/// A statement that the end position cuts off is still returned (as far as it was read);
	/// without it such a statement is dropped.
	/// </summary>
	public bool KeepCutStatement;

	readonly IEnumerator<CodeModel.CodeNode> _Tokens;
	readonly bool _SkipComments;
	readonly StatementFormattingSettings _Settings;
	readonly RunnerHint _Hint;
	readonly SourceCoordinates _End;
	bool _Started, _HasCurrent, _StoppedAtEnd;
	CodeModel.CodeNode _Current;

	public IndentationRunner(IEnumerable<CodeModel.CodeNode> tokens, bool skipComments, StatementFormattingSettings settings, RunnerHint hint, int endLine, int endColumn)
	{
		_Tokens = (tokens ?? new CodeModel.CodeNode[0]).GetEnumerator();
		_SkipComments = skipComments;
		_Settings = settings;
		_Hint = hint;
		_End = endLine >= 0 && endColumn >= 0 ? new SourceCoordinates(endLine, endColumn) : SourceCoordinates.Invalid;
	}

	/// <summary>
	/// A statement the formatter has no own kind for: a declaration, an expression, a jump, a
	/// label ("case x:", "public:", "name:"), or a comment standing on its own.
	/// </summary>
	public class TokenStatement : FormattableStatement
	{
		public enum StatementKind
		{
			Plain,
			CaseLabel,
			AccessLabel,
			GotoLabel,
		}

		public readonly List<CodeModel.CodeNode> Tokens;
		public readonly StatementKind Kind;

		public TokenStatement(List<CodeModel.CodeNode> tokens, StatementKind kind)
		{
			Tokens = tokens;
			Kind = kind;
		}

		public override CodeModel.CodeNode GetFirstNode() => Tokens.Count > 0 ? Tokens[0] : default(CodeModel.CodeNode);

		public override CodeModel.CodeNode GetLastNode() => Tokens.Count > 0 ? Tokens[Tokens.Count - 1] : default(CodeModel.CodeNode);

		public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
		{
			if (Tokens.Count == 0)
				return;
			visitor.MarkLineOverride(Tokens[0], level);
			FormatContinuation(Tokens, 0, Tokens.Count, settings, level, visitor);
		}
	}

	#region Token stream
	bool AtEnd
	{
		get
		{
			Start();
			return !_HasCurrent;
		}
	}

	CodeModel.CodeNode Current
	{
		get
		{
			Start();
			return _Current;
		}
	}

	string Text => AtEnd ? null : _Current.Value;

	bool Is(string text) => !AtEnd && _Current.Value == text;

	void Start()
	{
		if (_Started)
			return;
		_Started = true;
		Fetch();
	}

	void Fetch()
	{
		while (_HasCurrent = _Tokens.MoveNext())
		{
			_Current = _Tokens.Current;
			if (_SkipComments && !_Current.IsCode)
				continue;
			// A preprocessor line (and the lines it continues onto with a trailing backslash) is
			// no part of a statement: its tokens are passed over.
			if (_DirectiveLine != null && (ReferenceEquals(_Current.Line, _DirectiveLine) || _DirectiveContinues(_Current.Line)))
				continue;
			_DirectiveLine = null;
			if (IsDirectiveStart(_Current))
			{
				_DirectiveLine = _Current.Line;
				continue;
			}
			// Tokens from the end position on are not read when reading stops there.
			if (StopAtEnd && _End.Valid && _Current.Line != null && _Current.Coordinates >= _End)
			{
				_HasCurrent = false;
				_StoppedAtEnd = true;
			}
			break;
		}
	}

	CodeModel.LineRecord _DirectiveLine;

	/// <summary>A '#' (or a directive token) that starts its line opens a preprocessor line.</summary>
	static bool IsDirectiveStart(CodeModel.CodeNode node)
	{
		if (node.Line == null || !node.StartsLine)
			return false;
		var category = node.Token.Category;
		return category == CharClassifier.KeywordCategory.PreprocessorDirective || category == CharClassifier.KeywordCategory.Preprocessor || node.Value == "#";
	}

	/// <summary>True when the token's line follows the directive line and the lines up to it end in a backslash.</summary>
	bool _DirectiveContinues(CodeModel.LineRecord line)
	{
		if (line == null || _DirectiveLine == null || line.LineNumber <= _DirectiveLine.LineNumber)
			return false;
		if (line.LineNumber != _DirectiveLine.LineNumber + 1 || !(_DirectiveLine.IsContinued || (_DirectiveLine.Text ?? "").TrimEnd().EndsWith("\\")))
			return false;
		// The continued line becomes the directive line, so a further backslash carries on.
		_DirectiveLine = line;
		return true;
	}

	/// <summary>Takes the current token (reporting it to the hint) and moves to the next one.</summary>
	CodeModel.CodeNode Take()
	{
		var token = Current;
		if (_HasCurrent)
		{
			_Hint?.Invoke(token);
			Fetch();
		}
		return token;
	}

	/// <summary>Takes a bracketed group (from the opening bracket under the cursor to its match) into the list.</summary>
	void TakeGroup(List<CodeModel.CodeNode> into, string open, string close)
	{
		if (!Is(open))
			return;
		int depth = 0;
		while (!AtEnd)
		{
			string text = Text;
			if (text == open)
				depth++;
			else if (text == close)
				depth--;
			else if (open == "<" && text == ">>")
				depth -= 2;
			into.Add(Take());
			if (depth <= 0)
				return;
		}
	}
	#endregion

	#region Public reading
	/// <summary>The next statement at the top level, or null at the end.</summary>
	public FormattableStatement Next()
	{
		while (!AtEnd)
		{
			// A '}' with no block open here closes a block that began before the text read.
			if (Is("}"))
			{
				Take();
				continue;
			}
			var statement = ReadStatement();
			if (statement != null)
				return statement;
		}
		return null;
	}

	/// <summary>Every statement at the top level, in order.</summary>
	public IEnumerable<FormattableStatement> ReadStatements()
	{
		for (var statement = Next(); statement != null; statement = Next())
			yield return statement;
	}

	/// <summary>
	/// The block that starts at the first token (the '{' of the block the reading begins in), or
	/// null when the text does not start with a '{'.
	/// </summary>
	public FormattableStatement ReadLeadingBlock()
	{
		if (!Is("{"))
			return null;
		return ReadBlock(StatementBody.BlockKind.Block);
	}

	/// <summary>Reads the statement at the start (its tokens go to the hint).</summary>
	public void Run()
	{
		if (!AtEnd)
			ReadStatement();
	}
	#endregion

	#region Statements
	FormattableStatement ReadStatement()
	{
		if (AtEnd)
			return null;
		if (!_Current.IsCode)
			return new TokenStatement(new List<CodeModel.CodeNode> { Take() }, TokenStatement.StatementKind.Plain);

		switch (Text)
		{
			case "{":
				return ReadBlock(StatementBody.BlockKind.Block);
			case "if":
			case "else":
				return ReadIfChain();
			case "for":
			case "while":
			case "switch":
				return ReadLoopOrSwitch();
			case "do":
				return ReadDoWhile();
			case "try":
				return ReadTry();
			case "namespace":
				return ReadNamespace();
			case "extern":
				return ReadExtern();
			case "template":
				return ReadTemplate();
			case "case":
			case "default":
				return ReadLabel(TokenStatement.StatementKind.CaseLabel);
			case "public":
			case "protected":
			case "private":
				return ReadLabel(TokenStatement.StatementKind.AccessLabel);
			default:
				return ReadGeneric(new List<CodeModel.CodeNode>());
		}
	}

	StatementBody ReadBlock(StatementBody.BlockKind kind)
	{
		var body = new StatementBody { Open = Take(), Kind = kind };
		while (!AtEnd)
		{
			if (Is("}"))
			{
				body.Close = Take();
				return body;
			}
			var before = _Current;
			var statement = ReadStatement();
			if (statement != null)
				body.Statements.Add(statement);
			else if (!AtEnd && _Current.Coordinates == before.Coordinates && !Is("}"))
				Take();
		}
		return body;
	}

	/// <summary>The body of a branch or loop: a block, or one statement.</summary>
	FormattableStatement ReadBody()
	{
		if (AtEnd)
			return null;
		return Is("{") ? ReadBlock(StatementBody.BlockKind.Block) : ReadStatement();
	}

	/// <summary>"if (...) body [else if (...) body]... [else body]"; a stray else makes a chain of one branch.</summary>
	FormattableStatement ReadIfChain()
	{
		var branches = new List<FormattableStatement>();
		do
		{
			var header = new List<CodeModel.CodeNode>();
			if (Is("else"))
				header.Add(Take());
			if (Is("if"))
			{
				header.Add(Take());
				if (Is("constexpr"))
					header.Add(Take());
				TakeGroup(header, "(", ")");
			}
			branches.Add(new ControlStatement(header) { Body = ReadBody() });
		}
		while (Is("else"));
		return new CompoundStatement(branches.ToArray());
	}

	FormattableStatement ReadLoopOrSwitch()
	{
		var header = new List<CodeModel.CodeNode> { Take() };
		bool isSwitch = header[0].Value == "switch";
		TakeGroup(header, "(", ")");
		var statement = new ControlStatement(header);
		if (isSwitch && Is("{"))
			statement.Body = ReadBlock(StatementBody.BlockKind.Switch);
		else
			statement.Body = ReadBody();
		return statement;
	}

	FormattableStatement ReadDoWhile()
	{
		var statement = new ControlStatement(new List<CodeModel.CodeNode> { Take() }) { Body = ReadBody() };
		if (Is("while"))
		{
			statement.Tail.Add(Take());
			TakeGroup(statement.Tail, "(", ")");
			if (Is(";"))
				statement.Tail.Add(Take());
		}
		return statement;
	}

	/// <summary>"try body catch (...) body..." as a chain of branches.</summary>
	FormattableStatement ReadTry()
	{
		var branches = new List<FormattableStatement> { new ControlStatement(new List<CodeModel.CodeNode> { Take() }) { Body = ReadBody() } };
		while (Is("catch"))
		{
			var header = new List<CodeModel.CodeNode> { Take() };
			TakeGroup(header, "(", ")");
			branches.Add(new ControlStatement(header) { Body = ReadBody() });
		}
		return new CompoundStatement(branches.ToArray());
	}

	/// <summary>"namespace a::b { ... }" as a block statement; a namespace alias is a plain statement.</summary>
	FormattableStatement ReadNamespace()
	{
		var header = new List<CodeModel.CodeNode> { Take() };
		while (!AtEnd && !Is("{") && !Is(";") && !Is("}") && !Is("="))
			header.Add(Take());
		if (Is("{"))
			return new ControlStatement(header) { Body = ReadBlock(StatementBody.BlockKind.Block) };
		return ReadGeneric(header);
	}

	/// <summary>'extern "C" { ... }' as a block statement; any other extern declaration is a plain one.</summary>
	FormattableStatement ReadExtern()
	{
		var header = new List<CodeModel.CodeNode> { Take() };
		if (!AtEnd && _Current.Token.Category == CharClassifier.KeywordCategory.StringLiteral)
		{
			header.Add(Take());
			if (Is("{"))
				return new ControlStatement(header) { Body = ReadBlock(StatementBody.BlockKind.Block) };
		}
		return ReadGeneric(header);
	}

	/// <summary>"template &lt;...&gt;" and the declaration it applies to.</summary>
	FormattableStatement ReadTemplate()
	{
		var prefix = new List<CodeModel.CodeNode> { Take() };
		if (!Is("<"))
			return ReadGeneric(prefix);
		TakeGroup(prefix, "<", ">");
		return new WrappedStatement(prefix, ReadStatement());
	}

	/// <summary>A label up to its ':' ("case x:", "default:", "public:"); "default" or an access keyword used otherwise reads as a plain statement.</summary>
	FormattableStatement ReadLabel(TokenStatement.StatementKind kind)
	{
		var tokens = new List<CodeModel.CodeNode> { Take() };
		if (kind == TokenStatement.StatementKind.CaseLabel && tokens[0].Value == "case")
		{
			int depth = 0;
			while (!AtEnd && !(depth == 0 && Is(":")) && !Is(";") && !Is("{") && !Is("}"))
			{
				if (Is("(") || Is("["))
					depth++;
				else if ((Is(")") || Is("]")) && depth > 0)
					depth--;
				tokens.Add(Take());
			}
		}
		if (Is(":"))
		{
			tokens.Add(Take());
			return new TokenStatement(tokens, kind);
		}
		return ReadGeneric(tokens);
	}

	/// <summary>
	/// A statement without a keyword of its own: its tokens up to the ';' outside brackets. A
	/// '{' outside brackets starts the body of a type definition (after class/struct/union/enum),
	/// of a function definition (after a parameter list), or a braced initializer. A lone name
	/// followed by ':' is a label.
	/// </summary>
	FormattableStatement ReadGeneric(List<CodeModel.CodeNode> tokens)
	{
		int depth = 0;
		bool typeKeyword = false, parameterList = false, assignment = false;
		while (!AtEnd)
		{
			string text = Text;
			if (depth == 0)
			{
				if (text == ";")
				{
					tokens.Add(Take());
					return new TokenStatement(tokens, TokenStatement.StatementKind.Plain);
				}
				if (text == "}")
					break;
				if (text == ":" && tokens.Count == 1 && tokens[0].Token.Category == CharClassifier.KeywordCategory.Identifier)
				{
					tokens.Add(Take());
					return new TokenStatement(tokens, TokenStatement.StatementKind.GotoLabel);
				}
				if (text == "{")
				{
					if (typeKeyword && !parameterList && !assignment)
						return ReadTypeBody(tokens);
					if (parameterList && !assignment)
						return new FunctionStatement(tokens, ReadBlock(StatementBody.BlockKind.Block));
					return ReadBracedDeclaration(tokens);
				}
				if (text == "class" || text == "struct" || text == "union" || text == "enum")
					typeKeyword = true;
				else if (text == "(")
					parameterList = true;
				else if (text == "=")
					assignment = true;
			}

			if (text == "(" || text == "[" || text == "{")
				depth++;
			else if ((text == ")" || text == "]" || text == "}") && depth > 0)
				depth--;
			tokens.Add(Take());
		}
		return Finish(tokens);
	}

	FormattableStatement ReadTypeBody(List<CodeModel.CodeNode> header)
	{
		var statement = new TypeBodyStatement(header, ReadBlock(StatementBody.BlockKind.Type));
		if (!statement.Body.Close.IsValid())
			return statement;
		// What follows the body up to the ';' (declarators of the type).
		int depth = 0;
		while (!AtEnd && !(depth == 0 && (Is("}") || Is("{"))))
		{
			string text = Text;
			if (text == "(" || text == "[")
				depth++;
			else if ((text == ")" || text == "]") && depth > 0)
				depth--;
			statement.Trailer.Add(Take());
			if (depth == 0 && text == ";")
				break;
		}
		return statement;
	}

	/// <summary>A declaration whose initializer is braced, read through its ';'.</summary>
	FormattableStatement ReadBracedDeclaration(List<CodeModel.CodeNode> tokens)
	{
		var open = Current;
		var close = default(CodeModel.CodeNode);
		int depth = 0;
		while (!AtEnd)
		{
			string text = Text;
			if (text == "{" || text == "(" || text == "[")
				depth++;
			else if (text == "}" || text == ")" || text == "]")
			{
				if (depth == 0)
					break;
				depth--;
				if (depth == 0 && text == "}" && !close.IsValid())
					close = Current;
			}
			tokens.Add(Take());
			if (depth == 0 && text == ";")
				break;
		}
		if (!close.IsValid() && _StoppedAtEnd && !KeepCutStatement)
			return null;
		return new DeclarationStatement(new BodyDeclaration(tokens, open, close));
	}

	/// <summary>A statement the end of the text (or the end position) cut off.</summary>
	FormattableStatement Finish(List<CodeModel.CodeNode> tokens)
	{
		if (tokens.Count == 0)
			return null;
		if (_StoppedAtEnd && !KeepCutStatement)
			return null;
		return new TokenStatement(tokens, TokenStatement.StatementKind.Plain);
	}
	#endregion

	public void Dispose()
	{
		_Tokens.Dispose();
	}
}
