/*
 * Parses a line-based template script into TemplateDefinition objects. A nested TokenReader loads
 * one line at a time: lines whose trimmed text starts with '>' become emit fragments with
 * $-variable paths, and all other lines are lexed. The parser pulls tokens through NextToken and
 * PeekToken and builds definitions, statements and expressions by recursive descent. PeekToken
 * returns the reader's current token rather than looking ahead, so each parse method must know
 * whether its caller already consumed its first token; the usePeeked flags carry that contract.
 * Errors go to an optional ErrorLog, and most failures return null. An optional expected location
 * marks identifiers and path segments at that spot, and each line read raises the Diagnostic event
 * with spans.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

public class GeneratorParser
{
  /// <summary>
  /// Single cursor shared by every parse method; each advances it in place, so the order of
  /// NextToken and PeekToken calls across methods decides which token each method sees.
  /// </summary>
  private GeneratorParser.TokenReader reader;
  /// <summary>
  /// When set, identifiers and format-line path segments at this file, line and start offset are
  /// flagged, and ParseForEach and ParseIf keep going past a missing ')' or body instead of
  /// returning null.
  /// </summary>
  private SourceSpan? expectedLocation;
  private ErrorLog errorLog;

  /// <summary>
  /// Maps a lexer token kind to the span kind used in LineEvent spans; kinds d and l share one
  /// result, and any kind not listed falls back to b.
  /// </summary>
  public static BuildStage2 ToSpanKind(Lexer.TokenKind kind)
  {
    switch (kind)
    {
      case Lexer.TokenKind.i:
        return BuildStage2.c;
      case Lexer.TokenKind.d:
      case Lexer.TokenKind.l:
        return BuildStage2.g;
      case Lexer.TokenKind.Done2:
        return BuildStage2.d;
      default:
        return BuildStage2.b;
    }
  }

  public bool HasExpectedLocation => this.expectedLocation.HasValue;

  /// <summary>
  /// The appended ')' gives ParseArguments the closer its loop runs toward, so "a, b" is read as
  /// "a, b)" and yields two expressions; no expected location is passed.
  /// </summary>
  public static List<Expression> ParseExpression(string text, ErrorLog errorLog)
  {
    return new GeneratorParser(new string[1]{ text + ")" }, errorLog).ParseArguments();
  }

  /// <summary>
  /// Compares only file name, line and start offset, so a token whose start equals the expected
  /// start matches even if the end offsets differ.
  /// </summary>
  private bool IsAtExpectedLocation
  {
    get
    {
      if (!this.expectedLocation.HasValue)
        return false;
      SourceSpan current = this.reader.Location;
      SourceSpan expected = this.expectedLocation.Value;
      if (current.FileName != expected.FileName || current.Line != expected.Line || current.StartOffset != expected.StartOffset)
        return false;
      return true;
    }
  }

  public GeneratorParser(string[] lines, ErrorLog errorLog, SourceSpan? expectedLocation = default (SourceSpan?))
  {
    this.reader = new GeneratorParser.TokenReader(lines);
    this.expectedLocation = expectedLocation;
    this.errorLog = errorLog;
  }

  /// <summary>
  /// Forwards to the reader, which raises it once per line loaded, for '&gt;' lines and lexed lines
  /// alike, so handlers added before parsing see every line the parser reaches.
  /// </summary>
  public event EventHandler<DiagnosticEventArgs> Diagnostic
	{
    add => this.reader.LineEvent += value;
    remove => this.reader.LineEvent -= value;
  }

  /// <summary>
  /// A lone definition is returned without checking its kind; otherwise exactly one definition of
  /// kind "generator" with a function named Main must exist, and zero or several matches throw.
  /// </summary>
  public static TemplateDefinition FindMainGenerator(TemplateDefinition[] definitions)
  {
    if (definitions.Length == 1)
      return definitions[0];
    TemplateDefinition[] array = definitions.Where(definition =>
		{
			if (definition.Kind == "generator")
				return definition.FindFunction("Main") != null;
			else
				return false;
		}).ToArray();
    if (array.Length == 1)
      return array[0];
    if (array.Length == 0)
      throw new Exception("Please mark the main generator with the 'Main' attribute.");
    throw new Exception("Found multiple generators with the 'Main' attribute.");
  }

  /// <summary>
  /// ResetLine rewinds to before the first line, and NextToken makes the first token current for
  /// ParseDefinition to peek. The loop stops at the first null, which comes both at end of input
  /// and on any parse error, so definitions after an error are not returned.
  /// </summary>
  public TemplateDefinition[] ParseGenerators()
  {
    List<TemplateDefinition> definitions = new List<TemplateDefinition>();
    this.reader.ResetLine();
    this.reader.NextToken();
    while (true)
    {
      TemplateDefinition definition = this.ParseDefinition(true);
      if (definition != null)
        definitions.Add(definition);
      else
        break;
    }
    return definitions.ToArray();
  }

  /// <summary>
  /// usePeeked true means the caller already made the statement's first token current; false reads
  /// a new one. Each path leaves the token after the statement current, which is what lets the
  /// block loop below pass true after its first statement.
  /// </summary>
  private TemplateDefinition.Statement ParseStatement(bool usePeeked = false)
  {
    GeneratorParser.Token token = usePeeked ? this.reader.PeekToken() : this.reader.NextToken();
    // A '>' line arrives as one token spanning the whole line, with its line kind set when the
    // line was loaded; it becomes an EmitStatement built from the fragments parsed at that time.
    if (this.reader.LineKindOfCurrent != GeneratorParser.LineKind.Default)
    {
      TemplateDefinition.Fragment2[] parts = this.reader.FormatParts ?? new TemplateDefinition.Fragment2[0];
      // On the expected line, a path segment whose start offset equals the expected one is marked
      // as the definition point, including an empty segment left by a bare '$' or trailing '.'.
      if (this.HasExpectedLocation && token.LineNumber == this.expectedLocation.Value.Line)
      {
        foreach (TemplateDefinition.Fragment2.VariablePath path in parts.OfType<TemplateDefinition.Fragment2.VariablePath>())
        {
          foreach (TemplateDefinition.Fragment2.PathSegment2 segment in path.Segments)
          {
            if (segment.Location.StartOffset == this.expectedLocation.Value.StartOffset)
              segment.IsDefinition = true;
          }
        }
      }
      TemplateDefinition.Statement.EmitStatement emitStatement = new TemplateDefinition.Statement.EmitStatement();
      // Two or more leading '>' give Multiple and an inline emit; a single '>' gives Single.
      emitStatement.IsInline = this.reader.LineKindOfCurrent == GeneratorParser.LineKind.Multiple;
      emitStatement.Fragments = parts;
      // Steps past the format-line token so the next statement can be peeked.
      this.reader.NextToken();
      return emitStatement;
    }
		if (token.Text == "foreach")
			return this.ParseForEach();

		if (token.Text == "throw")
			return this.ParseThrow();

		if (token.Text == "set")
			return this.ParseSet();

		if (token.Text == "if")
			return this.ParseIf();

		if (token.Text == "return")
			return this.ParseReturn();

		if (token.Text == "break" || token.Text == "continue")
			return this.ParseJump();

		if (token.Text == "{")
		{
			SourceSpan location = this.reader.Location;
			List<TemplateDefinition.Statement> statements = new List<TemplateDefinition.Statement>();
			// The first inner statement must read past '{', which is current; later ones start
			// from the token the previous statement left current.
			bool usePeekedNext = false;
			while (true)
			{
				TemplateDefinition.Statement statement = this.ParseStatement(usePeekedNext);
				if (statement != null)
				{
					usePeekedNext = true;
					statements.Add(statement);
				}
				else
					break;
			}
			// A null from ParseStatement means either a '}' or an error; only a '}' leaves that
			// token current, and it is consumed here so the block leaves the next token current
			// like every other statement.
			if (this.reader.PeekToken().Text != "}")
				return this.Fail<TemplateDefinition.Statement>("Expected a valid statement or a '}'");
			this.reader.NextToken();
			return new TemplateDefinition.Statement.StatementBlock() { Location = location, Statements = statements.ToArray() };
		}
		// Returning null without consuming '}' tells the enclosing block loop to stop.
		if (token.Text == "}")
			return null;

		// Anything else is an expression statement starting at the already current token.
		Expression expression = this.ParseSubExpression(GeneratorParser.Precedence.Lowest, true);
		if (expression == null)
			return null;
		if (this.reader.PeekToken().Text != ";")
			return this.Fail<TemplateDefinition.Statement>("Expected ';' at the end of expression");
		this.reader.NextToken();
		return new TemplateDefinition.Statement.ExpressionStatement() { Expression = expression };
	}

  /// <summary>
  /// Errors are reported but the statement is still built; if ';' is missing it stays unconsumed,
  /// and Unquote receives whatever token followed 'throw'.
  /// </summary>
  private TemplateDefinition.Statement.ErrorStatement ParseThrow()
  {
    SourceSpan location = this.reader.Location;
    GeneratorParser.Token token = this.reader.NextToken();
    if (token.Kind != Lexer.TokenKind.l)
      this.ReportError("Expected a string literal");
    string message = token.Text;
    if (this.reader.NextToken().Text != ";")
      this.ReportError("Expected ';'");
    else
      this.reader.NextToken();
    return new TemplateDefinition.Statement.ErrorStatement() { Location = location, Message = SizeFormatter.Unquote(message) };
  }

  /// <summary>
  /// Reads a name of kind b and '=', then parses the value from the token after '='; only a null
  /// value aborts, and other problems are reported while parsing continues.
  /// </summary>
  private TemplateDefinition.Statement.AssignStatement ParseSet()
  {
    SourceSpan location = this.reader.Location;
    GeneratorParser.Token token = this.reader.NextToken();
    if (token.Kind != Lexer.TokenKind.b)
      this.ReportError("Expected an identifier");
    string variableName = token.Text;
    if (this.reader.NextToken().Text != "=")
      this.ReportError("Expected '='");
    Expression value = this.ParseSubExpression(GeneratorParser.Precedence.Lowest, false);
    if (value == null)
      return null;
    if (this.reader.PeekToken().Text != ";")
      this.ReportError("Expected ';'");
    else
      this.reader.NextToken();
    return new TemplateDefinition.Statement.AssignStatement() { Location = location, Value = value, VariableName = variableName };
  }

  /// <summary>
  /// The source expression stops at ')' and leaves it current, so ParseStatement(false) steps past
  /// it onto the body's first token.
  /// </summary>
  private TemplateDefinition.Statement.ForEachStatement ParseForEach()
  {
    GeneratorParser.Token token = this.reader.NextToken();
    if (token.Text != "(")
      return this.Fail<TemplateDefinition.Statement.ForEachStatement>("Expected '('");
    if ((token = this.reader.NextToken()).Kind != Lexer.TokenKind.b)
      return this.Fail<TemplateDefinition.Statement.ForEachStatement>("Expected a foreach variable name");
    string variableName = token.Text;
    if (this.reader.NextToken().Text != "in")
      return this.Fail<TemplateDefinition.Statement.ForEachStatement>("Expected 'in'");
    Expression source = this.ParseSubExpression(GeneratorParser.Precedence.Lowest, false);
    if (source == null)
      return null;
    if (this.reader.PeekToken().Text != ")")
    {
      this.ReportError("Expected ')'");
      // Only with an expected location does parsing continue past a missing ')' or a null body,
      // producing a partial statement instead of null.
      if (!this.HasExpectedLocation)
        return null;
    }
    TemplateDefinition.Statement body = this.ParseStatement(false);
    if (body == null && !this.HasExpectedLocation)
      return null;
    return new TemplateDefinition.Statement.ForEachStatement()
    {
      Source = source,
      VariableName = variableName,
      Body = body
    };
  }

  /// <summary>
  /// Same shape as ParseForEach. After the then branch, the token following it is current, so
  /// peeking finds a possible 'else', and ParseStatement(false) steps past 'else' into its branch;
  /// a null else branch discards the whole if.
  /// </summary>
  private TemplateDefinition.Statement.IfStatement ParseIf()
  {
    SourceSpan location = this.reader.Location;
    if (this.reader.NextToken().Text != "(")
      return this.Fail<TemplateDefinition.Statement.IfStatement>("Expected '('");
    Expression condition = this.ParseSubExpression(GeneratorParser.Precedence.Lowest, false);
    if (condition == null)
      return null;
    if (this.reader.PeekToken().Text != ")")
    {
      this.ReportError("Expected ')'");
      if (!this.HasExpectedLocation)
        return null;
    }
    TemplateDefinition.Statement thenBranch = this.ParseStatement(false);
    if (thenBranch == null && !this.HasExpectedLocation)
      return null;
    TemplateDefinition.Statement.IfStatement ifStatement = new TemplateDefinition.Statement.IfStatement()
    {
      ThenBranch = thenBranch,
      Condition = condition,
      Location = location
    };
    if (this.reader.PeekToken().Text == "else")
    {
      ifStatement.ElseBranch = this.ParseStatement(false);
      if (ifStatement.ElseBranch == null)
        return null;
    }
    return ifStatement;
  }

  /// <summary>
  /// The value is read from the token after 'return'; for "return;" that token is ';',
  /// ParseSubExpression yields null, and the statement gets a null value.
  /// </summary>
  private TemplateDefinition.Statement.ReturnStatement ParseReturn()
  {
    Expression value = this.ParseSubExpression(GeneratorParser.Precedence.Lowest, false);
    GeneratorParser.Token token = this.reader.PeekToken();
    if (token.Text != ";")
      this.ReportError("Expected ';'");
    else
      this.reader.NextToken();
    return new TemplateDefinition.Statement.ReturnStatement() { Value = value };
  }

  private TemplateDefinition.Statement.JumpStatement ParseJump()
  {
    // The keyword is current when this runs, so it is captured before NextToken moves on to the
    // expected ';'.
    GeneratorParser.Token keyword = this.reader.PeekToken();
    SourceSpan location = this.reader.Location;
    GeneratorParser.Token token = this.reader.NextToken();
    if (token.Text != ";")
      this.ReportError("Expected ';'");
    else
      this.reader.NextToken();
    return new TemplateDefinition.Statement.JumpStatement() { Keyword = keyword.Text, Location = location };
  }

  /// <summary>
  /// Precedence climbing: levels run from Member (tightest) to Lowest (loosest), and a call at
  /// level p returns its left operand when it meets an operator at or above p, unless p is Lowest,
  /// which takes everything up to ')' or ';'. For a.b == c at Lowest: a is read, '.' parses b at
  /// Member, which stops at '==' and returns b, giving a.b; then '==' parses c at Comparison, which
  /// stops at ';', giving (a.b) == c.
  /// </summary>
  private Expression ParseSubExpression(GeneratorParser.Precedence precedence = GeneratorParser.Precedence.Lowest, bool usePeeked = false)
  {
    // Captured before the token is read, so an identifier is traced if the cursor matched either
    // before or after reading it.
    bool wasAtExpected = this.IsAtExpectedLocation;
    GeneratorParser.Token token = usePeeked ? this.reader.PeekToken() : this.reader.NextToken();
    SourceSpan location = this.reader.Location;
    bool isUnary = false;
    Expression result;
    switch (token.Text)
    {
      // The inner expression leaves ')' current; the NextToken after the switch steps past it.
      case "(":
        result = this.ParseSubExpression(GeneratorParser.Precedence.Lowest, false);
        if (this.reader.PeekToken().Text != ")")
          return this.Fail<Expression>("Expected ')'");
        break;
      // These leave the closer current and return null so callers can test which token ended the
      // expression.
      case ")":
      case ";":
      case "}":
        return null;
      default:
        if (token.Kind == Lexer.TokenKind.b)
        {
          result = new Expression.Identifier()
          {
            Text = token.Text,
            Location = location,
            TraceEnabled = wasAtExpected || this.IsAtExpectedLocation
          };
          break;
        }
        // Kind o is a prefix operator parsed at Call level, so member access and calls bind inside
        // it but a comparison does not: in !a.f(x) == y the unary applies to a.f(x).
        if (token.Kind == Lexer.TokenKind.o)
        {
          Expression operand = this.ParseSubExpression(GeneratorParser.Precedence.Call, false);
          if (operand == null)
            return null;
          result = new Expression.UnaryExpr()
          {
            Operator = token.Text,
            Operand = operand,
            Location = location
          };
          isUnary = true;
          break;
        }
        if (token.Kind == Lexer.TokenKind.d || token.Kind == Lexer.TokenKind.l)
        {
          // Unquote can throw on malformed literal text; the message is reported and no expression
          // is returned.
          try
          {
            result = new Expression.StringDefault(SizeFormatter.Unquote(token.Text))
            {
              Location = location
            };
          }
          catch (Exception ex)
          {
            this.ReportError(ex.Message);
            return null;
          }
          break;
        }
        this.ReportError("Unsupported expression");
        return null;
    }
    // A unary operand's parse already left the following token current; in every other case the
    // expression's own token is still current and the next must be read.
    token = isUnary ? this.reader.PeekToken() : this.reader.NextToken();
    // Collects distinct operators met at comparison level or looser. A second distinct one is
    // reported because chains combine left to right with no precedence, so a == b || c becomes (a
    // == b) || c.
    HashSet<string> operators = new HashSet<string>();
    while (token.Text != ")" && token.Text != ";")
    {
      if (token.Text == "(")
      {
        // A call binds only at Call level or looser, so in a.f(x) the f parsed at Member level
        // returns before '(' and the call wraps a.f as a whole; ParseArguments consumes the
        // closing ')'.
        if (precedence < GeneratorParser.Precedence.Call)
          return result;
        List<Expression> arguments = this.ParseArguments();
        result = new Expression.CallExpr()
        {
          Location = location,
          Function = result,
          Arguments = arguments
        };
      }
      else
      {
        // Every operator except '.' and ',' ranks as a comparison.
        GeneratorParser.Precedence operatorPrecedence = GeneratorParser.Precedence.Comparison;
        if (token.Text == ".")
          operatorPrecedence = GeneratorParser.Precedence.Member;
        else if (token.Text == ",")
          operatorPrecedence = GeneratorParser.Precedence.Argument;
        if (precedence < GeneratorParser.Precedence.Lowest && operatorPrecedence >= precedence)
          return result;
        if (token.Kind != Lexer.TokenKind.o && token.Text != "is")
          return this.Fail<Expression>("Expected an operator, ')', ';' or 'is'");
        if (precedence >= GeneratorParser.Precedence.Comparison && operatorPrecedence >= GeneratorParser.Precedence.Comparison)
        {
          operators.Add(token.Text);
          if (operators.Count > 1)
            this.ReportError("RefactorScript does not support operator precedence yet. Please use brackets to specify it explicitly, e.g. (a == b) || (c == d)");
        }
        // The binary node takes the operator's location, not the left operand's.
        location = this.reader.Location;
        bool wasAtOperand = this.IsAtExpectedLocation;
        Expression right = this.ParseSubExpression(operatorPrecedence, false);
        // A missing right operand drops the operator and returns the left side, unless the cursor
        // sat at the expected location just before the operand; then an empty, traced identifier
        // fills the right side so the incomplete binary is kept.
        if (right == null)
        {
          if (!wasAtOperand)
            return result;
          Expression.BinaryExpr incomplete = new Expression.BinaryExpr()
          {
            Left = result,
            Right = new Expression.Identifier()
            {
              Text = "",
              Location = location,
              TraceEnabled = true
            }
          };
          incomplete.Location = location;
          incomplete.Operator = token.Text;
          return incomplete;
        }
        Expression.BinaryExpr binary = new Expression.BinaryExpr()
        {
          Left = result,
          Right = right
        };
        binary.Location = location;
        binary.Operator = token.Text;
        result = binary;
      }
      // Peek, not read: the right operand's parse already left the next token current.
      token = this.reader.PeekToken();
    }
    return result;
  }

  /// <summary>
  /// With usePeeked true the first token is already current. Reads optional attribute groups, a
  /// keyword accepted by IsGeneratorOrFunction, a name, a parameter list and a '{' block; on
  /// success the token after '}' is current for the next definition.
  /// </summary>
  private TemplateDefinition ParseDefinition(bool usePeeked = false)
  {
		var curToken = usePeeked ? reader.PeekToken() : reader.NextToken();

		// End of input is only seen after trying to read, once the reader has run past the last
		// line.
		if (reader.IsAtEnd)
			return null;

		Attribute2[] curAttributes = null;

		// Each ParseAttributes call consumes its closing ']', so peeking shows whether another
		// group follows; groups are concatenated in order.
		for (; curToken.Text == "["; curToken = reader.PeekToken())
		{
			var newAttributes = ParseAttributes();
			if (curAttributes == null)
				curAttributes = newAttributes;
			else if (newAttributes != null)
				curAttributes = curAttributes.Concat(newAttributes).ToArray();
		}

		if (!TemplateDefinition.IsGeneratorOrFunction(curToken.Text))
		{
			return this.Fail<TemplateDefinition>("Expected 'generator' or an attribute");
		}

		SourceSpan location = this.reader.Location;
		GeneratorParser.Token token = this.reader.NextToken();

		if (token.Kind != Lexer.TokenKind.b)
		{
			return this.Fail<TemplateDefinition>("Expected formatter name");
		}

		string name = token.Text;

		token = this.reader.NextToken();

		if (token.Text != "(")
		{
			return this.Fail<TemplateDefinition>("Expected '('");
		}

		List<TemplateDefinition.Parameter> parameters = new List<TemplateDefinition.Parameter>();

		TemplateDefinition.Parameter parameter;

		// The body runs at least once, so a parameter is read before ')' is checked; each needs a
		// type token of kind b or i and a name of kind b.
		do
		{
			token = this.reader.NextToken();

			if (token.Kind != Lexer.TokenKind.b && token.Kind != Lexer.TokenKind.i)
			{
				return this.Fail<TemplateDefinition>("Expected argument type");
			}

			parameter = new TemplateDefinition.Parameter() { TypeName = token.Text };
			token = this.reader.NextToken();

			if (token.Kind != Lexer.TokenKind.b)
			{
				return this.Fail<TemplateDefinition>("Expected argument name");
			}

			parameter.Name = token.Text;
			parameter.Location = this.reader.Location;
			token = this.reader.NextToken();

			// A default is parsed at Argument level, so it stops at the next ',' or ')' and leaves
			// it current; without a default, the token after the name is already current for the
			// peek below.
			if (token.Text == "=")
			{
				parameter.DefaultValue = this.ParseSubExpression(GeneratorParser.Precedence.Argument, false);
			}

			parameters.Add(parameter);
			token = this.reader.PeekToken();
		}
		while (token.Text == ",");

		if (token.Text != ")")
		{
			return this.Fail<TemplateDefinition>("Expected ',' or ')'");
		}

		// The body must parse as a statement block; any other statement is reported.
		var func = this.ParseStatement(false);

		if (func == null)
		{
			return null;
		}

		TemplateDefinition.Statement.StatementBlock blockFunc = func as TemplateDefinition.Statement.StatementBlock;

		if (blockFunc != null)
		{
			// curToken is a struct copy of the keyword token, so it still holds the keyword text
			// after the reader moved on; that text becomes the definition's kind.
			return new TemplateDefinition(curToken.Text, location, name, parameters.ToArray(), blockFunc.Statements, curAttributes);
		}
		else
		{
			return this.Fail<TemplateDefinition>("Expected '{' after a function declaration");
		}
	}

  /// <summary>
  /// Entered with '[' current. An attribute without an argument list gets null arguments; with one,
  /// ParseArguments consumes the ')' and the following token is current. On ']' the reader steps
  /// past it and the loop ends.
  /// </summary>
  private Attribute2[] ParseAttributes()
  {
    List<Attribute2> attributes = new List<Attribute2>();
    GeneratorParser.Token token = this.reader.NextToken();
    while (token.Text != "]")
    {
      // A token not of kind b is reported and skipped.
      if (token.Kind != Lexer.TokenKind.b)
      {
        this.ReportError("Expected an attribute identifier");
        token = this.reader.NextToken();
      }
      else
      {
        SourceSpan location = this.reader.Location;
        string name = token.Text;
        List<Expression> arguments = null;
        token = this.reader.NextToken();
        if (token.Text == "(")
        {
          arguments = this.ParseArguments();
          token = this.reader.PeekToken();
        }
        attributes.Add(new Attribute2(name, location, arguments?.ToArray()));
        if (token.Text == "]")
        {
          this.reader.NextToken();
          break;
        }
        if (token.Text != ",")
          this.ReportError("Expected a ']' or ','");
        else
          token = this.reader.NextToken();
      }
    }
    return attributes.ToArray();
  }

  /// <summary>
  /// Each argument is parsed at Argument level, so it stops at ',' or ')'; null arguments are
  /// dropped, so "()" yields an empty list. The loop ends on ')' or end of input, and the final
  /// NextToken consumes the ')' so the token after it is current.
  /// </summary>
  private List<Expression> ParseArguments()
  {
    List<Expression> arguments = new List<Expression>();
    GeneratorParser.Token token;
    do
    {
      Expression argument = this.ParseSubExpression(GeneratorParser.Precedence.Argument, false);
      if (argument != null)
        arguments.Add(argument);
      token = this.reader.PeekToken();
      if (token.Text != ")" && token.Text != ",")
        this.ReportError("Expected a ')' or ','");
    }
    while (token.Text != ")" && !this.reader.IsAtEnd);
    this.reader.NextToken();
    return arguments;
  }

	private void ReportError(string message)
	{
		// The error is placed at the current token; with no ErrorLog the message is dropped.
		errorLog?.AddError(this.reader.Location, message);
	}

	/// <summary>
	/// Returns null for the reference types it is used with, so callers can report and return in
	/// one step.
	/// </summary>
	private T Fail<T>(string message)
	{
		ReportError(message);
		return default(T);
	}

	/// <summary>
	/// A value type: PeekToken and NextToken hand out copies of the reader's current token, so a
	/// saved Token does not change when the reader advances.
	/// </summary>
	private struct Token
	{
		public Lexer.JsonToken Raw;
		public GeneratorParser.LineKind LineKindValue;
		public string Text;
		public int LineNumber;

		public Lexer.TokenKind Kind => this.Raw.f;

		public override string ToString() => this.Text;
	}

	/// <summary>
	/// Keeps only the current line's tokens and one current Token. Lines whose trimmed text starts
	/// with '&gt;' become one whole-line token plus parsed fragments instead of being lexed.
	/// </summary>
	private class TokenReader
	{
		private string[] lines;
		private Lexer lexer;
		private int tokenIndex;
		/// <summary>
		/// Lexer state carried from line to line through Tokenize's ref parameter and reset only by
		/// ResetLine.
		/// </summary>
		private Lexer.TokenKind lexerState;
		private int lineIndex;
		private Lexer.JsonToken[] tokens;
		private GeneratorParser.Token current;
		private TemplateDefinition.Fragment2[] formatParts;
		private string fileName;

		public bool IsAtEnd => this.lineIndex >= this.lines.Length;

		public GeneratorParser.LineKind LineKindOfCurrent => this.current.LineKindValue;

		public TemplateDefinition.Fragment2[] FormatParts => this.formatParts;

		public TokenReader(string[] lines)
		{
			this.lines = lines;
			string keywords = "-if\n-else\n-for\n-foreach\n-generator\n-function\n-set\n-throw\n-is\n-string\n-bool\n-int\n-return";
			this.lexer = new Lexer(keywords, false);
			this.ResetLine();
		}

		public void ResetLine()
		{
			if (this.lines == null || this.lines.Length == 0)
				return;
			this.lexerState = Lexer.TokenKind.g;
			this.lineIndex = -1;
			this.tokens = null;
			this.tokenIndex = 0;
		}

		public event EventHandler<DiagnosticEventArgs> LineEvent;

		private GeneratorParser.Token ReadRawToken()
		{
			// Advancing first means that after a line load, tokenIndex 0 points at that line's
			// first token.
			++this.tokenIndex;
			// Lines that produce no tokens are skipped; past the last line a default Token is
			// returned, with null Text.
			while (this.tokens == null || this.tokenIndex >= this.tokens.Length || this.tokens.Length == 0)
			{
				++this.lineIndex;
				if (this.IsAtEnd)
					return new GeneratorParser.Token();
				string line = this.lines[this.lineIndex];
				// Format lines are kept whole as one token of kind m, and their fragments and line
				// kind are stored for ParseStatement.
				if (line.Trim().StartsWith(">"))
				{
					this.formatParts = this.ParseFormatLine(line, out this.current.LineKindValue);
					this.tokens = new Lexer.JsonToken[1]
					{
						new Lexer.JsonToken() { g = 0, a = line.Length, f = Lexer.TokenKind.m }
					};
					// The event's Line is the zero-based line index.
					this.LineEvent?.Invoke(this, new DiagnosticEventArgs() { Line = this.lineIndex, Spans = this.BuildFormatSpans(line, this.formatParts) });
				}
				else
				{
					this.formatParts = null;
					this.tokens = this.lexer.Tokenize(line, ref this.lexerState, false);
					this.current.LineKindValue = GeneratorParser.LineKind.Default;
					// Each raw token's g and a fields become the span's Start and End, with its
					// kind mapped by ToSpanKind.
					this.LineEvent?.Invoke(this, new DiagnosticEventArgs() { Line = this.lineIndex, Spans = DataExtensions.ArraySelect<Lexer.JsonToken, SourceSpan2>(this.tokens, rawToken =>
					{
						return new SourceSpan2() { Start = rawToken.g, End = rawToken.a, Kind = GeneratorParser.ToSpanKind(rawToken.f) };
					}) });
				}
				this.tokenIndex = 0;
				this.current.LineNumber = this.lineIndex;
			}
			this.current.Raw = this.tokens[this.tokenIndex];
			// The current token keeps the LineKindValue and LineNumber set when its line was
			// loaded.
			this.current.Text = this.current.Raw.b(this.lines[this.lineIndex]);
			return this.current;
		}

		/// <summary>
		/// Covers the line in order: text before each variable path and after the last one becomes
		/// a kind a span, and each path a kind f span; parts that are not paths are passed over, so
		/// a line with no paths gets one span from 0 to its length.
		/// </summary>
		private SourceSpan2[] BuildFormatSpans(string line, TemplateDefinition.Fragment2[] parts)
		{
			List<SourceSpan2> spans = new List<SourceSpan2>();
			int position = 0;
			foreach (TemplateDefinition.Fragment2.VariablePath path in DataExtensions.EnsureNotNull<TemplateDefinition.Fragment2>(parts).OfType<TemplateDefinition.Fragment2.VariablePath>())
			{
				if (path.Location.StartOffset > position)
					spans.Add(new SourceSpan2()
					{
						Start = position,
						End = path.Location.StartOffset,
						Kind = BuildStage2.a
					});
				spans.Add(new SourceSpan2()
				{
					Start = path.Location.StartOffset,
					End = path.Location.EndOffset,
					Kind = BuildStage2.f
				});
				position = path.Location.EndOffset;
			}
			if (position < line.Length)
				spans.Add(new SourceSpan2()
				{
					Start = position,
					End = line.Length,
					Kind = BuildStage2.a
				});
			return spans.ToArray();
		}

		/// <summary>
		/// Tokens of kind Done2 are skipped here, though they still appear in the LineEvent spans.
		/// </summary>
		public GeneratorParser.Token NextToken()
		{
			GeneratorParser.Token token;
			do
			{
				token = this.ReadRawToken();
			}
			while (token.Kind == Lexer.TokenKind.Done2);
			return token;
		}

		/// <summary>
		/// Returns the last token read, not the next one; a method can only peek at a token the
		/// previous step left current.
		/// </summary>
		public GeneratorParser.Token PeekToken() => this.current;

		/// <summary>
		/// Offsets come from the current raw token; for a '&gt;' line they span the whole line.
		/// </summary>
		public SourceSpan Location => new SourceSpan(this.fileName, this.lineIndex, this.current.Raw.g, this.current.Raw.a);

		/// <summary>
		/// Counts the run of '&gt;' starting at the first '&gt;', then splits the rest into text
		/// fragments and $-paths. For "&gt;&gt; Hi $a.b!", if letters are identifier characters and
		/// '.' and '!' are not: two markers give Multiple, then text " Hi " (2..6), a path with
		/// segments a (7..8) and b (9..10), and text "!" (10..11).
		/// </summary>
		private TemplateDefinition.Fragment2[] ParseFormatLine(string line, out GeneratorParser.LineKind lineKind)
		{
			int pos = line.IndexOf('>');
			if (pos == -1)
				throw new Exception("Not a special formatter line: " + line);
			List<TemplateDefinition.Fragment2> parts = new List<TemplateDefinition.Fragment2>();
			int markerCount = 0;
			while (pos < line.Length && line[pos] == '>')
			{
				++markerCount;
				++pos;
			}
			int textStart = pos;
			for (; pos < line.Length; ++pos)
			{
				pos = line.IndexOf('$', pos);
				if (pos != -1)
				{
					if (pos > textStart)
						parts.Add(new TemplateDefinition.Fragment2.TextFragment(new SourceSpan(this.fileName, this.lineIndex, textStart, pos), line));
					List<TemplateDefinition.Fragment2.PathSegment2> segments = new List<TemplateDefinition.Fragment2.PathSegment2>();
					while (true)
					{
						// Segments chain while a '.' follows. A '$' or '.' with no identifier
						// after it yields an empty-named, zero-width segment at that character and
						// ends the path, and text resumes from that character.
						int end = pos + 1;
						while (end < line.Length && Lexer.IsIdentifierChar(line[end]))
							++end;
						if (end > pos + 1)
						{
							segments.Add(TemplateDefinition.Fragment2.PathSegment2.FromSource(new SourceSpan(this.fileName, this.lineIndex, pos + 1, end), line));
							textStart = end;
							pos = end - 1;
							if (end < line.Length && line[end] == '.')
							{
								++pos;
								continue;
							}
							break;
						}
						segments.Add(TemplateDefinition.Fragment2.PathSegment2.FromName(new SourceSpan(this.fileName, this.lineIndex, pos, pos), ""));
						textStart = pos;
						// The for loop's ++pos then moves one more character before the next '$'
						// search.
						pos = end;
						break;
					}
					if (segments.Count > 0)
						parts.Add(new TemplateDefinition.Fragment2.VariablePath(segments.ToArray()));
				}
				else
					break;
			}
			if (textStart < line.Length)
				parts.Add(new TemplateDefinition.Fragment2.TextFragment(new SourceSpan(this.fileName, this.lineIndex, textStart, line.Length), line));
			lineKind = markerCount == 1 ? GeneratorParser.LineKind.Single : GeneratorParser.LineKind.Multiple;
			return parts.ToArray();
		}
	}

	/// <summary>
	/// Default marks lexed lines; Single and Multiple mark '&gt;' lines with one or more than one
	/// leading '&gt;'.
	/// </summary>
	private enum LineKind
	{
		Default,
		Single,
		Multiple,
	}

	/// <summary>
	/// Declaration order matters: ParseSubExpression compares these values, with Member binding
	/// tightest and Lowest loosest.
	/// </summary>
	private enum Precedence
	{
		Member,
		Call,
		Comparison,
		Argument,
		Lowest,
	}
}
