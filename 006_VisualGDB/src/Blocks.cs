/*
 * Parses and formats brace blocks and the statements built around them: try/catch, function
 * definitions, labels, access specifiers, header statements and raw token runs. Each static Parse
 * reads from a StatementReader and returns null when s.n() returns false or a nested parse fails,
 * so every caller checks for null before using the result. HeaderStatement.Parse picks the
 * concrete class from the declarator's type and the token that follows it. BlockStatement.Parse
 * collects children from s.b1() until a "}" token. Most Format overrides call base.Format first
 * and then hand nested blocks to BlockStatement.FormatContents, which formats the braces and then
 * each child at an adjusted level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

/// <summary>
/// Statement for a try block followed by zero or more catch clauses; GetChildren yields the try
/// block and then the catch clauses.
/// </summary>
public class TryStatement: Statement
{
	public TryStatement(TokenTypes.Token firstToken, BlockStatement tryBlock, CatchStatement[] catchClauses)
	{
		tryToken = firstToken;
		this.tryBlock = tryBlock;
		this.catchClauses = catchClauses;
	}

	/// <summary>
	/// Throws ParseException unless the token text is "try", so callers must dispatch on that
	/// keyword first. A failure in the try block or in any catch clause returns null and drops
	/// everything parsed so far. Having no catch clauses still gives a valid statement with an
	/// empty array.
	/// </summary>
	public static TryStatement Parse(StatementReader s)
	{
		if(s.r.g != "try")
			throw new ParseException(s.r, "Invalid 'try' statement");

		// The keyword is kept before s.n() so that StartToken points at "try" and not at the
		// block.
		var firstToken = s.r;

		if(!s.n())
			return null;

		var tryBlock = BlockStatement.Parse(s); 
		if(tryBlock == null)
			return null;

		var catchClauses = new List<CatchStatement>();

		// s.l is tested before s.r.g, so no further clause is read once s.l is true.
		while(!s.l && s.r.g == "catch")
		{
			var catchClause = CatchStatement.e(s);

			if(catchClause == null)
				return null;

			catchClauses.Add(catchClause);
		}

		return new TryStatement(firstToken, tryBlock, catchClauses.ToArray());
	}

	/// <summary>
	/// The try block uses NewControlBlocks when editor.d_2 equals LineMode.g and ControlBlocks
	/// otherwise, and its contents move one level deeper only if IndentBlockContents is set. Catch
	/// clauses are formatted at the same level as the try statement, not nested inside it.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		bool useFunctionFormattingStyle = editor.d_2 == LineMode.g;

		tryBlock.FormatContents(formattingSettings, 
			currentLevel, 
			editor, 
			(useFunctionFormattingStyle ? formattingSettings.NewLines.NewControlBlocks : formattingSettings.NewLines.ControlBlocks),
			(formattingSettings.Indentation.IndentBlockContents ? 1 : 0));

		foreach(var x in catchClauses)
			x.Format(formattingSettings, currentLevel, editor);
	}

	public override TokenTypes.Token StartToken { get { return tryToken; } }

	/// <summary>
	/// The span ends at the last catch clause, or at the try block's end when there are no catch
	/// clauses.
	/// </summary>
	public override TokenTypes.Token EndToken 
	{ 
		get 
		{
			if(catchClauses.Length != 0)
				return catchClauses[catchClauses.Length - 1].EndToken;

			return tryBlock.EndToken;
		}
	}

	public override IEnumerable<Statement> GetChildren()
	{
		yield return tryBlock;

		foreach(var x in catchClauses)
			yield return x;
	}

	TokenTypes.Token tryToken;
	CatchStatement[] catchClauses;
	BlockStatement tryBlock;
}

public class FunctionDefinition: HeaderStatement
{
	/// <summary>
	/// The declarator's f token becomes the terminator and the trailer is left at its default, so
	/// HeaderStatement.Format's semicolon branch runs only if that token's text is ";".
	/// </summary>
	public FunctionDefinition(Declarator declaration, BlockStatement body): base(declaration, declaration.f, default(TokenTypes.Token))
	{
		this.body = body;
	}

	/// <summary>
	/// With no body, the end falls back to the terminator held by HeaderStatement.
	/// </summary>
	public override TokenTypes.Token EndToken
	{
		get
		{
			if(body != null)
				return body.EndToken;

			return base.EndToken;
		}
	}

	/// <summary>
	/// The header is formatted by the base call. The body uses NewFunctions or Functions depending
	/// on editor.d_2, and its contents are indented through IndentBlockContents unless the start
	/// token is "extern", in which case IndentExternBlockContents decides instead.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		if(body != null)
		{
			bool useFunctionFormattingStyle = editor.d_2 == LineMode.g;
			int indentationCorrection = formattingSettings.Indentation.IndentBlockContents? 1: 0;

			if(StartToken.g == "extern")
				indentationCorrection = formattingSettings.Indentation.IndentExternBlockContents? 1: 0;

			body.FormatContents(	formattingSettings, 
							currentLevel, 
							editor, 
							(useFunctionFormattingStyle ? formattingSettings.NewLines.NewFunctions : formattingSettings.NewLines.Functions),
							indentationCorrection);
		}
	}

	public override IEnumerable<Statement> GetChildren()
	{
		yield return body;
	}

	BlockStatement body;
}

public class LabelStatement: HeaderStatement
{
	public LabelStatement(LabelNode s): base(s, s.f, default(TokenTypes.Token))
	{
	}

	/// <summary>
	/// OneLevel moves the label out one level, clamped at zero, so level 2 becomes 1 and level 0
	/// stays 0. Leftmost passes int.MinValue to editor.b_2 for header.e and returns at once,
	/// skipping both the base formatting and the terminator call.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		StatementFormattingSettings.LabelIndentation li = formattingSettings.Indentation.IndentLabels;

		if(li == StatementFormattingSettings.LabelIndentation.OneLevel)
			currentLevel = Math.Max(0, currentLevel - 1);
		else if(li == StatementFormattingSettings.LabelIndentation.Leftmost)
		{
			editor.b_2(header.e, int.MinValue);
			return;
		}

		base.Format(formattingSettings, currentLevel, editor);
		editor.e_2(terminator, "");
	}
}

public class AccessSpecifierStatement: HeaderStatement
{
	public AccessSpecifierStatement(PairNode s): base(s, s.f, default(TokenTypes.Token))
	{
	}

	/// <summary>
	/// Access specifiers move out one level, clamped at zero, unless IndentAccessSpecifiers is set.
	/// The terminator then gets the same empty-string e_2 call that labels get.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		if(!formattingSettings.Indentation.IndentAccessSpecifiers)
			currentLevel = Math.Max(0, currentLevel - 1);

		base.Format(formattingSettings, currentLevel, editor);
		editor.e_2(terminator, "");
	}
}

public class HeaderStatement: Statement
{
	public HeaderStatement(Declarator header, TokenTypes.Token terminator, TokenTypes.Token trailer)
	{
		this.header = header;
		this.terminator = terminator;
		this.trailer = trailer;
	}

	/// <summary>
	/// The order of tests matters. The declarator's type is checked first: LoopHeader, then
	/// LabelNode, then PairNode. Only after that does the token after the declarator choose between
	/// a terminated header, a definition with a block, or an unterminated line.
	/// </summary>
	internal static HeaderStatement Parse(StatementReader s)
	{
		var declaration = Declarator.c(s, Declarator.g.c | Declarator.g.f | Declarator.g.a);

		if(declaration == null)
			return null;

		// The token after the loop header is taken as its separator whatever its text is. The
		// token after that becomes the trailer only when the separator is ";" and s.l is false.
		if(declaration is LoopHeader)
		{
			var statementEndingToken = s.r;
			s.n();

			return new EmptyLoopStatement(declaration as LoopHeader, 
										statementEndingToken, 
										(statementEndingToken.g == ";" && !s.l)? s.r: default(TokenTypes.Token));
		}

		if(declaration is LabelNode)
			return new LabelStatement(declaration as LabelNode);

		if(declaration is PairNode)
			return new AccessSpecifierStatement(declaration as PairNode);

		// A ";" becomes the terminator itself, while an "else" leaves the declarator's f token as
		// the terminator. s.n() runs in both cases before the trailer is read.
		if(s.r.g == ";" || s.r.g == "else")
		{
			var statementEndingToken = s.r.g == ";"? s.r: declaration.f;

			s.n();
			return new HeaderStatement(declaration, statementEndingToken, s.l? default(TokenTypes.Token): s.r);
		}

		if(s.r.g == "{")
		{
			var block = BlockStatement.Parse(s);

			if(block == null)
				return null;

			// A ListNode that contains an AccessLabel child whose e token is ":" is copied and
			// handed to ChildListHelper.e. The declarator is rebuilt from the copy only if that
			// call returns true, so the original child list is never changed.
			if(declaration is ListNode)
			{
				bool isEnumDeclaration = false;

				foreach(FormattingNode x in (declaration as ListNode).c)
				{
					if(x is AccessLabel && x.e.g == ":")
					{
						isEnumDeclaration = true;
						break;
					}
				}

				//Modify whole declaration
				if(isEnumDeclaration)
				{
					var newDeclarations = new List<FormattingNode>((declaration as ListNode).c);

					if(ChildListHelper.e(newDeclarations))
						declaration = new ListNode(newDeclarations.ToArray());
				}
			}

			return new FunctionDefinition(declaration, block);
		}

		//Assume this is the end of an unterminated continuation line
		if(s.r.g == "}" || s.l)
			return new HeaderStatement(declaration, declaration.f, default(TokenTypes.Token));

		// No other token can follow a header here, so s.c1() is called and the parse fails with
		// null.
		s.c1();

		return null;
	}

	public override TokenTypes.Token HeaderToken
	{
		get 
		{
			if(header != null)
				return header.e;

			return default(TokenTypes.Token);
		}
	}

	public override TokenTypes.Token EndToken
	{
		get
		{
			return terminator;
		}
	}

	public override IEnumerable<Statement> GetChildren()
	{
		yield break;
	}

	/// <summary>
	/// The header declarator formats itself through c_2. Only a ";" terminator gets spacing rules.
	/// The gap before it is removed when terminator.c is false and RemoveBeforeSemicolons is set.
	/// The trailer gets a single space only if AfterSemicolons is set, trailer.b is true, and its e
	/// is the same object as the terminator's e.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		if(header != null)
			header.c_2(this, null, formattingSettings, currentLevel, editor);

		if(terminator.g == ";")
		{
			if(!terminator.c && formattingSettings.Spacing.RemoveBeforeSemicolons)
				editor.e_2(terminator, "");

			if(formattingSettings.Spacing.AfterSemicolons)
			{
				if(trailer.b && ReferenceEquals(trailer.e, terminator.e))
					editor.e_2(trailer, " ");
			}
		}
	}

	/// <summary>
	/// This is true for every terminator other than ";", including the declarator's f token used
	/// for "else" lines, unterminated lines and function definitions.
	/// </summary>
	public bool HasBody { get { return terminator.g != ";"; } }

	protected Declarator header;
	protected TokenTypes.Token terminator;
	protected TokenTypes.Token trailer;
}

public class TokenSequence: Statement
{
	public TokenSequence(List<TokenTypes.Token> tokens)
	{
		this.Tokens = tokens;
	}

	public override TokenTypes.Token StartToken
	{
		get
		{
			return Tokens.First();
		}
	}

	public override TokenTypes.Token EndToken
	{
		get
		{
			return Tokens.Last();
		}
	}

	public override IEnumerable<Statement> GetChildren()
	{
		return new Statement[0];
	}

	/// <summary>
	/// The sequence counts as terminated exactly when its first token's c flag is false.
	/// </summary>
	protected override bool IsTerminated 
	{ 
		get 
		{ 
			return !Tokens[0].c;
		}
	}

	/// <summary>
	/// The starting token is always included, so Tokens is never empty for a parsed sequence, and
	/// First, Last and Tokens[0] are safe to read. Tokens are added while s.l is false and each
	/// token's f.b equals TokenKind.m.m. The first token that fails that test is left unconsumed.
	/// </summary>
	public static TokenSequence Parse(StatementReader s)
	{
		var es = new List<TokenTypes.Token>(){s.r};

		while(true)
		{
			s.n();

			if(s.l || s.r.f.b != TokenKind.m.m)
				break;

			es.Add(s.r);
		}

		return new TokenSequence(es);
	}

	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);
	}

	List<TokenTypes.Token> Tokens;
}

public class BlockStatement: Statement
{
	public override bool IsUnclosed { get { return reachedEndOfInput; } }

	/// <summary>
	/// The open brace is whatever s.r holds when the method is entered; its text is not checked
	/// here. Children come from s.b1() until a "}" token appears.
	/// </summary>
	internal static BlockStatement Parse(StatementReader s)
	{
		var block = new BlockStatement();

		block.openBrace = s.r;

		if(!s.n())
			return null;

		while(true)
		{
			if(s.r.g == "}")
				break;

			var st = s.b1();

			// When s.b is true, the block is kept with the children parsed so far and marked as
			// reaching the end of input, which IsUnclosed reports. Any other child failure
			// discards the whole block.
			if(st == null)
			{
				if(s.b)
				{
					block.reachedEndOfInput = true;
					break;
				}

				return null;
			}

			block.children.Add(st);
		}

		// In the end-of-input case this stores whatever token s.r holds, which need not be "}".
		block.closeBrace = s.r;
		s.n();

		return block;
	}

	public override TokenTypes.Token StartToken
	{
		get 
		{
			return openBrace;
		}
	}

	public override TokenTypes.Token EndToken
	{
		get 
		{
			return closeBrace;
		}
	}

	public override IEnumerable<Statement> GetChildren()
	{
		return children;
	}

	/// <summary>
	/// When both braces share the same e object and editor.d_2 is not LineMode.g, or the mode is
	/// Keep, brace line handling is skipped. Only an empty block then gets its spacing set.
	/// Otherwise the open brace follows the mode: Remove, Add, or Keep by its own c flag. The close
	/// brace always gets g_2. Both braces sit at currentLevel plus one when brace indentation
	/// applies, so level 2 becomes 3.
	/// </summary>
	public static void FormatBraces(StatementFormattingSettings formattingSettings, 
									int currentLevel, 
									FormatWriter editor, 
									bool isEmpty, 
									TokenTypes.Token blockStartToken, 
									TokenTypes.Token blockEndToken, 
									StatementFormattingSettings.NewLineMode newLineConfiguration, 
									bool isCaseBlock)
	{
		// Case blocks follow IndentCaseBraces and all other blocks follow IndentBraces.
		bool indentBraces = isCaseBlock? formattingSettings.Indentation.IndentCaseBraces: formattingSettings.Indentation.IndentBraces;
		bool removeNewLines = false;

		if(ReferenceEquals(blockStartToken.e, blockEndToken.e))
		{
			if(editor.d_2 != LineMode.g || newLineConfiguration == StatementFormattingSettings.NewLineMode.Keep)
			{
				if(isEmpty)
				{
					editor.e_2(blockEndToken, formattingSettings.Spacing.BetweenEmptyBraces? " ": "");

					if(!blockStartToken.c)
						editor.e_2(blockStartToken, " ");
					else
						editor.b_2(blockStartToken, currentLevel);
				}

				removeNewLines = true;
			}
		}

		if(!removeNewLines)
		{
			if(newLineConfiguration == StatementFormattingSettings.NewLineMode.Remove)
				editor.e_2(blockStartToken, " ");
			else if(newLineConfiguration == StatementFormattingSettings.NewLineMode.Add)
				editor.g_2(blockStartToken, currentLevel + (indentBraces? 1: 0));
			else
			{
				if(blockStartToken.c)
					editor.b_2(blockStartToken, currentLevel + (indentBraces? 1: 0));
				else
					editor.e_2(blockStartToken, " ");
			}

			editor.g_2(blockEndToken, currentLevel + (indentBraces? 1: 0));
		}
	}

	/// <summary>
	/// Children sit at currentLevel plus indentationCorrection, independent of brace indentation.
	/// For example, at level 1 with a correction of 1, children are at 2 while the braces stay at
	/// 1, or move to 2 if brace indentation is on.
	/// </summary>
	public void FormatContents(StatementFormattingSettings formattingSettings, 
								int currentLevel, 
								FormatWriter editor, 
								StatementFormattingSettings.NewLineMode newLineConfiguration, 
								int indentationCorrection)
	{
		FormatBraces(	formattingSettings, 
						currentLevel, 
						editor, 
						children == null || children.Count == 0, 
						openBrace, 
						closeBrace, 
						newLineConfiguration,
						isCaseBlock);

		if(children != null)
		{
			var childLevel = currentLevel + indentationCorrection;

			// The first child is moved off the brace's e only when it shares that e with the open
			// brace and the two braces do not share the same e.
			if(	formattingSettings.NewLines.AfterOpeningBrace && 
				children.Count != 0 && 
				ReferenceEquals(children[0].StartToken.e, openBrace.e) &&
				!ReferenceEquals(openBrace.e, closeBrace.e))
			{
				editor.g_2(children[0].StartToken, childLevel);
			}

			foreach(var x in children)
				x.Format(formattingSettings, childLevel, editor);
		}
	}

	/// <summary>
	/// A block standing on its own, rather than one owned by a header, keeps existing line breaks
	/// around its braces.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		FormatContents(	formattingSettings, 
						currentLevel, 
						editor, 
						StatementFormattingSettings.NewLineMode.Keep,
						formattingSettings.Indentation.IndentBlockContents? 1: 0);
	}

	TokenTypes.Token openBrace;
	TokenTypes.Token closeBrace;
	List<Statement> children;
	bool reachedEndOfInput;
	bool isCaseBlock;

	public BlockStatement()
	{
		children = new List<Statement>();
	}
}
