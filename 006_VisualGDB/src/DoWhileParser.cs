/*
 * Parses a C++ do-while statement and formats it. Parse consumes "do", then parses the body while
 * a collector gathers its break and continue keywords. It then requires "while", a control header
 * holding exactly one expression, and a closing ";". The while and semicolon tokens are stored so
 * that Format can place "while" according to the new-line settings.
 */
using CppEngine.Statements;

public class DoWhileParser : ControlStatement
{
  private DoWhileParser(
    ControlHeader opExpr,
    Statement2 body,
    TokenTypes.Token whileToken,
    TokenTypes.Token semiColonToken,
    FlowKeyword[] keywords
    )
    : base(opExpr, body, keywords)
  {
    WhileToken = whileToken;
    SemiColonToken = semiColonToken;
  }

  public TokenTypes.Token WhileToken { get; private set; }

  public TokenTypes.Token SemiColonToken { get; private set; }

  public override bool RequiresTerminator
  {
    get
    {
      // A terminator is required exactly when the while token's HasNewLineBetweenPostfix flag is
      // false.
      return !WhileToken.HasNewLineBetweenPostfix;
    }
  }

  public static DoWhileParser Parse(
    StatementReader reader
    )
  {
    TokenTypes.Token op = reader.CurrentToken;

    if (op.Text != "do")
    {
      throw new ParseException(reader.CurrentToken, "Invalid 'do' statement");
    }

    // A null return means the input ran out mid-statement; every early null return below follows
    // the same convention.
    if (!reader.Advance())
    {
      return null;
    }

    Statement2 body;
    // The using scope bounds which break and continue keywords end up in CollectedKeywords and are
    // handed to the base constructor for this loop.
    using (StatementReader.FlowKeywordCollector collector = reader.CreateFlowCollector(FlowFlags.Break | FlowFlags.Continue))
    {
      body = reader.ParseStatement();
      if (body == null)
      {
        return null;
      }
      else if (reader.IsExhausted && reader.IsOpen)
      {
        var exprState = new ControlHeader
        {
          Keyword = op
        };
        return new DoWhileParser(exprState, body, default(TokenTypes.Token), default(TokenTypes.Token), collector.CollectedKeywords);
      }
      else if (reader.CurrentToken.Text != "while")
      {
        throw new ParseException(reader.CurrentToken, "Expected 'while' after 'do'");
      }

      TokenTypes.Token whileTok = reader.CurrentToken;
      if (!reader.Advance())
      {
        return null;
      }

      // The header is parsed with the "do" token as its keyword, not the "while" token.
      var expr = ParseControlHeader(reader, op);
      // Null Expressions means an incomplete header and gives null. Any count other than one
      // throws, so "while (a, b)" reported as two expressions gives "found 2".
      if (expr.Expressions == null)
      {
        return null;
      }
      else if (expr.Expressions.Length != 1)
      {
        throw new ParseException(reader.CurrentToken, "Expected 1 control expression for the 'while' loop, found " + expr.Expressions.Length.ToString());
      }

      if (reader.CurrentToken.Text != ";")
      {
        throw new ParseException(reader.CurrentToken, "Expected ';' after do-while");
      }

      TokenTypes.Token semiColon = reader.CurrentToken;
      // The Advance result is ignored, so the node is returned even when ";" is the last token.
      reader.Advance();

      return new DoWhileParser(expr, body, whileTok, semiColon, collector.CollectedKeywords);
    }
  }

  public override void Format(
    StatementFormattingSettings settings,
    int indentLevel,
    IWatchEditor writer
    )
  {
    base.Format(settings, indentLevel, writer);
    // With NewLines.While set, the while token is positioned by SetIndex at the current indent
    // level; otherwise SetName gives it a single space.
    if (settings.NewLines.While)
    {
      writer.SetIndex(WhileToken, indentLevel);
    }
    else
    {
      writer.SetName(WhileToken, " ");
    }
  }
}
