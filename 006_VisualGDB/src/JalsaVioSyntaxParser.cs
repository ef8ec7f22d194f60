/*
 * Parses C-style control statements (for/while, switch, do-while, if/else chains and keyword-led
 * expression statements) from a StatementReader, and formats lambda nodes. Each static Parse
 * checks the current keyword, steps past it with StepAssertingPresence, reads the parenthesized
 * header through ControlStatement.GetExpressionSubStatements, and then reads the body with
 * ParseBodySubStatement. A null from any of these steps is passed up as null, while a wrong
 * keyword or expression count mostly throws ParseException. Loop and switch bodies are parsed
 * inside a PreserveSemicolonsInBody scope, and the flow keywords that scope collects go into the
 * new statement. LambdaStatement.ChainBuilder gathers a bracketed head and the nodes after it, and
 * Build turns them into a LambdaStatement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CppEngine.Statements;


public class LambdaStatement : FormattingNode {
	ExpressionNode captures;
	ExpressionNode parameters;
	FormattingNode[] chain;
	BlockStatement body;

	/// <summary>
	/// The base receives the head token of the captures node and the body's unclosed flag, so both
	/// captures and body are dereferenced here.
	/// </summary>
	public LambdaStatement(ExpressionNode captures, ExpressionNode parameters, FormattingNode[] chain, BlockStatement body) : base(((Declarator)captures).HeadToken, body.IsUnclosed) {
		this.captures = captures;
		this.parameters = parameters;
		this.chain = chain;
		this.body = body;
	}

	/// <summary>
	/// Captures are formatted with bracket spacing. Parameters are formatted only when captures are
	/// also present. Body contents get one extra indent level when IndentBlockContents is set, and
	/// none otherwise.
	/// </summary>
	public override void Format(Statement parent, ExpressionNode expression, StatementFormattingSettings settings, int offset, FormatWriter formatter) {
		base.Format(parent, expression, settings, offset, formatter);
		if(this.captures != null)
			this.captures.Format(parent, expression, settings, offset, formatter, null, null, settings.Spacing.WithinLambdaCaptures, settings.Spacing.WithinEmptyLambdaCaptures, false, SpacingStyle.Brackets, null);
		if(this.captures != null && this.parameters != null)
			this.parameters.Format(parent, expression, settings, offset, formatter, settings.Spacing.BeforeLambdaArgs, settings.Spacing.BeforeLambdaArgs, settings.Spacing.WithinFunctionParentheses, settings.Spacing.BetweenEmptyFunctionParentheses, false, SpacingStyle.Parentheses, null);
		if(this.body != null)
			this.body.FormatContents(settings, offset, formatter, settings.NewLines.Lambdas, settings.Indentation.IndentBlockContents ? 1 : 0);
	}

	/// <summary>
	/// The constructor is private, so instances come only from TryCreate; elements therefore starts
	/// with exactly one head node.
	/// </summary>
	public class ChainBuilder {
		List<FormattingNode> elements;

		ChainBuilder(FormattingNode first) {
			elements = new List<FormattingNode> {first };
		}

		/// <summary>
		/// Accepts only a '['-bracketed node. When its contents are a ListNode, any string-literal
		/// item whose text begins with a digit rejects it: an item "0" gives false, while "x" or
		/// "&amp;" keeps it true. Non-list contents pass once the bracket matches.
		/// </summary>
		static bool IsValidArgList(ExpressionNode args) {
			if(args.OpeningBracket != '[')
				return false;
			ListNode seq = args.Contents as ListNode;
			if(seq != null) {
				foreach(FormattingNode part in seq.Items) {
					StringLiteralNode literal = part as StringLiteralNode;
					if(literal != null) {
						string s = literal.HeadToken.Text;
						if(!string.IsNullOrEmpty(s) && s[0] >= '0' && s[0] <= '9')
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A bare bracketed expression, or a LambdaNode whose Head is one, starts a chain; anything
		/// else returns null so the caller can treat the node as not a lambda head.
		/// </summary>
		public static LambdaStatement.ChainBuilder TryCreate(FormattingNode statement) {
			if(statement is ExpressionNode && IsValidArgList(statement as ExpressionNode))
				return new ChainBuilder(statement);

			if(statement is LambdaNode && (statement as LambdaNode).Head is ExpressionNode && IsValidArgList((statement as LambdaNode).Head as ExpressionNode))
				return new ChainBuilder(statement);

			return null;
		}

		/// <summary>
		/// Null is rejected, and so is an AccessLabel unless its token is "-&gt;"; a rejected node
		/// leaves elements unchanged.
		/// </summary>
		public bool Append(FormattingNode statement) {
			if(statement == null || (statement is AccessLabel && statement.HeadToken.Text != "->"))
				return false;
			elements.Add(statement);
			return true;
		}

		/// <summary>
		/// Moves the collected nodes out and empties the builder. Build reads elements[0], so it
		/// has to be called before this.
		/// </summary>
		public void FlushInto(List<FormattingNode> dest) {
			dest.AddRange(elements);
			elements.Clear();
		}

		/// <summary>
		/// Splits a LambdaNode head into captures (its Head), optional call parameters and a chain,
		/// then appends every later element to that chain; a plain expression head yields a lambda
		/// with no parameters.
		/// </summary>
		public LambdaStatement Build(BlockStatement body) {
			if(elements[0] is LambdaNode) {
				LambdaNode item = elements[0] as LambdaNode;
				ExpressionNode lambdaHeader = item.Head as ExpressionNode;
				if(lambdaHeader == null)
					throw new InvalidOperationException("Invalid state of lambda builder - bad chain");

				ExpressionNode callArgs = null;
				int delta = 0;
				// A first tail item whose head token is "(" becomes the parameter list, and delta
				// shifts the rest of the tail by one.
				if(item.Tail.Length > 0 && item.Tail[0] != null && ((Declarator)item.Tail[0]).HeadToken.Text == "(") {
					callArgs = item.Tail[0];
					delta = 1;
				}
				List<FormattingNode> tail = new List<FormattingNode>();
				// With Tail = ["(..)", t1], delta 1 equals Length-1, so t1 is added alone. With
				// ["(..)", t1, t2], t1 becomes the head of a new LambdaNode with tail [t2] and the
				// original Suffix. With just ["(..)"], or an empty tail, nothing is added.
				if(delta == item.Tail.Length - 1)
					tail.Add(item.Tail[delta]);
				else if(delta < item.Tail.Length) {
					ExpressionNode chainHead = item.Tail[delta];
					List<ExpressionNode> chainTail = new List<ExpressionNode>();
					for(int i = delta + 1; i < item.Tail.Length; i++)
						chainTail.Add(item.Tail[i]);

					tail.Add(new LambdaNode(chainHead, chainTail.ToArray(), item.Suffix));
				}

				for(int i = 1; i < elements.Count; i++)
					tail.Add(elements[i]);

				return new LambdaStatement(lambdaHeader, callArgs, tail.ToArray(), body);
			}

			if(elements[0] is ExpressionNode) {
				ExpressionNode lambdaHeader = elements[0] as ExpressionNode;
				List<FormattingNode> tail = new List<FormattingNode>();
				for(int i = 1; i < elements.Count; i++)
					tail.Add(elements[i]);

				return new LambdaStatement(lambdaHeader, null, tail.ToArray(), body);
			}

			// Reached only when the first element is neither node kind.
			throw new InvalidOperationException("Invalid state of lambda builder");
		}
	}
}

/// <summary>
/// isFor records whether the keyword was "for" or "while", since both are parsed here.
/// </summary>
public class ForStatement : ControlStatement {
	bool isFor;

	ForStatement(ControlStatement.ControlHeader range, Statement body, bool isForStatement, FlowKeyword[] innerTokens) : base(range, body, innerTokens) {
		this.isFor = isForStatement;
	}

	public static ForStatement Parse(StatementReader parser) {
		TokenTypes.Token forToken = parser.CurrentToken;
		if(forToken.Text != "for" && forToken.Text != "while")
			throw new ParseException(forToken, "Invalid 'for'/'while' statement");
		bool isForStatement = parser.CurrentToken.Text == "for";

		if(!parser.StepAssertingPresence())
			return null;

		ControlStatement.ControlHeader range = ControlStatement.GetExpressionSubStatements(parser, forToken);
		if(range.Expressions == null)
			return null;
		// A for header must split into 3 or 1 expressions, and while needs exactly 1. A mismatch
		// such as 2 is only reported through ReportError and parsing goes on, unlike switch and
		// if, which throw.
		if(isForStatement) {
			if(range.Expressions.Length != 3 && range.Expressions.Length != 1)
				parser.ReportError();
		} else if(range.Expressions.Length != 1)
			parser.ReportError();

		// CollectedNodes is read inside the using block, before the collector is disposed.
		using(StatementReader.FlowKeywordCollector scope = parser.PreserveSemicolonsInBody(ParseFlags.ForWhileStatement)) {
			Statement body = parser.ParseBodySubStatement();
			if(body == null)
				return null;

			return new ForStatement(range, body, isForStatement, scope.CollectedNodes);
		}
	}
}

public class SwitchStatement : ControlStatement {
	private SwitchStatement(ControlStatement.ControlHeader range, Statement body, FlowKeyword[] innerTokens) : base(range, body, innerTokens) {
	}

	public static SwitchStatement Parse(StatementReader parser) {
		TokenTypes.Token switchToken = parser.CurrentToken;
		if(switchToken.Text != "switch")
			throw new ParseException(parser.CurrentToken, "Invalid 'switch' statement");

		if(!parser.StepAssertingPresence())
			return null;

		ControlStatement.ControlHeader range = ControlStatement.GetExpressionSubStatements(parser, switchToken);
		if(range.Expressions == null)
			return null;
		// Unlike for/while, a wrong expression count here throws instead of being reported.
		if(range.Expressions.Length != 1)
			throw new ParseException(parser.CurrentToken, "Expected 1 control expression for the 'switch' statement, found " + range.Expressions.Length);

		using(StatementReader.FlowKeywordCollector scope = parser.PreserveSemicolonsInBody(ParseFlags.SwitchStatement)) {
			Statement body = parser.ParseBodySubStatement();
			if(body == null)
				return null;

			// Only direct child blocks of a block body are marked as switch sections. Deeper
			// blocks and a non-block body are left untouched.
			if(body is BlockStatement) {
				foreach(Statement statement in (body as BlockStatement).Statements) {
					if(statement is BlockStatement)
						(statement as BlockStatement).IsSwitchSection = true;
				}
			}

			return new SwitchStatement(range, body, scope.CollectedNodes);
		}
	}
}

public class DoWhileStatement : ControlStatement {
	/// <summary>
	/// Both tokens stay default (invalid) when the input ends right after the body; IsSimpleBody
	/// and EndToken check for that case.
	/// </summary>
	TokenTypes.Token whileToken;
	TokenTypes.Token semicolonToken;

	DoWhileStatement(ControlStatement.ControlHeader range, Statement body, TokenTypes.Token whileToken, TokenTypes.Token semicolonToken, FlowKeyword[] innerTokens) : base(range, body, innerTokens) {
		this.whileToken = whileToken;
		this.semicolonToken = semicolonToken;
	}

	public override bool IsSimpleBody {
		get {
			return !this.whileToken.IsValid;
		}
	}

	public static DoWhileStatement Parse(StatementReader parser) {
		TokenTypes.Token doToken = parser.CurrentToken;
		if(doToken.Text != "do")
			throw new ParseException(parser.CurrentToken, "Invalid 'do' statement");

		if(!parser.StepAssertingPresence())
			return null;

		using(StatementReader.FlowKeywordCollector scope = parser.PreserveSemicolonsInBody(ParseFlags.ForWhileStatement)) {
			Statement body = parser.ParseBodySubStatement();
			if(body == null)
				return null;

			// At end of input in warning mode, the statement is built with a header that holds
			// only the do keyword and with empty while/semicolon tokens.
			if(parser.AtEof && parser.TreatMissingSemicolonsAsWarning) {
				ControlStatement.ControlHeader rng = new ControlStatement.ControlHeader { KeywordToken = doToken };
				return new DoWhileStatement(rng, body, new TokenTypes.Token(), new TokenTypes.Token(), scope.CollectedNodes);
			}

			if(parser.CurrentToken.Text != "while")
				throw new ParseException(parser.CurrentToken, "Expected 'while' after 'do'");

			TokenTypes.Token whileToken = parser.CurrentToken;
			if(!parser.StepAssertingPresence())
				return null;

			// The doToken, not the while token, is passed as the keyword for the header.
			ControlStatement.ControlHeader range = ControlStatement.GetExpressionSubStatements(parser, doToken);
			if(range.Expressions == null)
				return null;
			if(range.Expressions.Length != 1)
				throw new ParseException(parser.CurrentToken, "Expected 1 control expression for the 'while' loop, found " + range.Expressions.Length);
			if(parser.CurrentToken.Text != ";")
				throw new ParseException(parser.CurrentToken, "Expected ';' after do-while");

			TokenTypes.Token semicolon = parser.CurrentToken;
			// The step result is ignored, so a do-while that ends the input is still returned.
			parser.StepAssertingPresence();

			return new DoWhileStatement(range, body, whileToken, semicolon, scope.CollectedNodes);
		}
	}

	/// <summary>
	/// Falls back from semicolon to while to body end to start token, so a truncated do-while still
	/// reports a usable end.
	/// </summary>
	public override TokenTypes.Token EndToken {
		get {
			if(this.semicolonToken.IsValid)
				return this.semicolonToken;
			if(this.whileToken.IsValid)
				return this.whileToken;
			if(this.Body != null)
				return this.Body.EndToken;
			return this.StartToken;
		}
	}

	/// <summary>
	/// The while keyword goes on a new line or after one space, according to NewLines.While.
	/// </summary>
	public override void Format(StatementFormattingSettings settings, int offset, FormatWriter formatter) {
		base.Format(settings, offset, formatter);
		if(settings.NewLines.While)
			formatter.StartLineIfNecessary(this.whileToken, offset);
		else
			formatter.PutSpaceBetweenIfOnSameLine(this.whileToken, " ");
	}
}


public class IfStatement : ControlStatement {
	/// <summary>
	/// ifHeader holds the "if" token and stays default for a plain else. elseHeader holds the
	/// preceding else token, and its Text is null for the first branch.
	/// </summary>
	TokenTypes.Token ifHeader;
	protected TokenTypes.Token elseHeader;

	protected IfStatement(ControlStatement.ControlHeader range, Statement body, TokenTypes.Token ifHeader, TokenTypes.Token elseHeader) : base(range, body, null) {
		this.ifHeader = ifHeader;
		this.elseHeader = elseHeader;
	}

	public static IfStatement Parse(StatementReader parser, TokenTypes.Token elseHeader = new TokenTypes.Token()) {
		TokenTypes.Token ifToken = parser.CurrentToken;

		bool isElseOnly = false;
		// A non-"if" token is allowed only when an else token was passed in; the branch then
		// becomes a plain else with an empty header and no control expression.
		if(parser.CurrentToken.Text != "if") {
			if(elseHeader.Text == null)
				throw new ParseException(parser.CurrentToken, "Invalid 'if' statement");
			isElseOnly = true;
		}

		TokenTypes.Token controlHeader = new TokenTypes.Token();
		ControlStatement.ControlHeader range = new ControlStatement.ControlHeader();
		if(!isElseOnly) {
			controlHeader = parser.CurrentToken;
			if(!parser.StepAssertingPresence())
				return null;

			range = ControlStatement.GetExpressionSubStatements(parser, ifToken);
			if(range.Expressions == null)
				return null;
			if(range.Expressions.Length != 1)
				throw new ParseException(parser.CurrentToken, "Expected 1 control expression for the 'if' statement, found " + range.Expressions.Length);
		}

		Statement body = parser.ParseBodySubStatement();
		if(body == null)
			return null;

		return new IfStatement(range, body, controlHeader, elseHeader);
	}

	/// <summary>
	/// An else-led branch reports its else token; otherwise it reports the if token.
	/// </summary>
	public override TokenTypes.Token LastToken {
		get {
			if(this.elseHeader.Text != null)
				return this.elseHeader;
			return this.ifHeader;
		}
	}

	/// <summary>
	/// Only branches led by an else are placed, on a new line or after a space per NewLines.Else,
	/// before the base formatter runs.
	/// </summary>
	public override void Format(StatementFormattingSettings settings, int offset, FormatWriter formatter) {
		if(this.elseHeader.IsValid) {
			if(settings.NewLines.Else)
				formatter.StartLineIfNecessary(this.StartToken, offset);
			else
				formatter.PutSpaceBetweenIfOnSameLine(this.StartToken, " ");
		}

		base.Format(settings, offset, formatter);
	}

	protected override bool HasElse {
		get {
			return this.elseHeader.IsValid;
		}
	}
}

/// <summary>
/// Stands for an else with nothing after it: it has no body and no header, and its LastToken and
/// EndToken are both the else token.
/// </summary>
public class ImplicitElseStatement : IfStatement {
	public ImplicitElseStatement(TokenTypes.Token elseHeader) : base(new ControlStatement.ControlHeader(), null, new TokenTypes.Token(), elseHeader) {
	}

	public override TokenTypes.Token LastToken {
		get {
			return this.elseHeader;
		}
	}

	public override TokenTypes.Token EndToken {
		get {
			return this.elseHeader;
		}
	}

	protected override bool HasElse {
		get {
			return true;
		}
	}
}

/// <summary>
/// Branches are kept in source order; Parse always puts the leading if first, so the StartToken and
/// EndToken lookups have at least one element.
/// </summary>
public class IfChainStatement : Statement {
	IfStatement[] branches;

	public IfChainStatement(IfStatement[] statements) {
		this.branches = statements;
	}

	public static IfChainStatement Parse(StatementReader parser) {
		List<IfStatement> chain = new List<IfStatement>();

		IfStatement first = IfStatement.Parse(parser);
		if(first == null)
			return null;
		chain.Add(first);

		// For "if(a) x; else if(b) y; else z;" the loop runs twice and yields three branches; a
		// plain else ends the loop even when another else follows.
		while(!parser.AtEof && parser.CurrentToken.Text == "else") {
			TokenTypes.Token elseToken = parser.CurrentToken;

			// If nothing follows the else, warning mode records an ImplicitElseStatement and
			// stops; otherwise the whole chain fails with null.
			if(!parser.StepAssertingPresence()) {
				if(parser.TreatMissingSemicolonsAsWarning) {
					chain.Add(new ImplicitElseStatement(elseToken));
					break;
				} else
					return null;
			}

			// This must be checked before IfStatement.Parse consumes the token.
			bool isPlainElse = parser.CurrentToken.Text != "if";
			IfStatement next = IfStatement.Parse(parser, elseToken);
			if(next == null)
				return null;

			chain.Add(next);
			if(isPlainElse)
				break;
		}

		return new IfChainStatement(chain.ToArray());
	}

	public override TokenTypes.Token StartToken {
		get {
			return this.branches[0].StartToken;
		}
	}

	public override TokenTypes.Token EndToken {
		get {
			return this.branches[this.branches.Length - 1].EndToken;
		}
	}

	public override IEnumerable<Statement> GetChildren() {
		foreach(IfStatement s in this.branches) {
			yield return s;
		}
	}

	/// <summary>
	/// Branches are formatted in order at the same offset, and each one places its own else.
	/// </summary>
	public override void Format(StatementFormattingSettings settings, int offset, FormatWriter formatter) {
		foreach(IfStatement s in this.branches)
			s.Format(settings, offset, formatter);
	}
}

public class ExpressionStatement : Statement {
	/// <summary>
	/// firstToken is the leading token consumed before the declarator. endToken is whatever follows
	/// the declarator and is kept even when it is not ";".
	/// </summary>
	TokenTypes.Token firstToken;
	Declarator declarator;
	TokenTypes.Token endToken;

	public ExpressionStatement(TokenTypes.Token firstToken, Declarator declarator, TokenTypes.Token endSemicolon) {
		this.firstToken = firstToken;
		this.declarator = declarator;
		this.endToken = endSemicolon;
	}

	internal static ExpressionStatement Parse(StatementReader parser) {
		TokenTypes.Token firstToken = parser.CurrentToken;
		if(!parser.StepAssertingPresence())
			return null;

		Declarator declarator = Declarator.Parse(parser, Declarator.ParseMode.Expression);
		if(declarator == null)
			return null;

		TokenTypes.Token semicolon = parser.CurrentToken;
		// The reader moves past the end token only when it is ";".
		if(semicolon.Text == ";")
			parser.StepAssertingPresence();

		return new ExpressionStatement(firstToken, declarator, semicolon);
	}

	public override void Format(StatementFormattingSettings settings, int offset, FormatWriter formatter) {
		base.Format(settings, offset, formatter);
		// A space goes between the leading token and a declarator that starts with a
		// non-punctuation token, such as a keyword followed by an identifier; a head like "(" gets
		// none.
		if(!this.declarator.HeadToken.IsPunctuation)
			formatter.PutSpaceBetweenIfOnSameLine(this.declarator.HeadToken, " ");
		this.declarator.Format(this, null, settings, offset, formatter);
	}

	public override TokenTypes.Token StartToken {
		get {
			return this.firstToken;
		}
	}

	public override TokenTypes.Token EndToken {
		get {
			return this.endToken;
		}
	}

	/// <summary>
	/// Has no child statements; the declarator is formatted directly rather than exposed as a
	/// child.
	/// </summary>
	public override IEnumerable<Statement> GetChildren() {
		yield break;
	}
}
