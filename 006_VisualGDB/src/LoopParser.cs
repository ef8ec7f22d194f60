/*
 * Parses for and while loops. It records which keyword started the loop, parses the control
 * header, then parses the body while collecting its break and continue keywords. An unexpected
 * header expression count does not throw; it calls IncrementDepth on the reader instead.
 */
using CppEngine.Statements;

public class LoopParser : ControlStatement
{
  private LoopParser(
    ControlHeader opExpr,
    Statement2 body,
    bool isForLoop,
    FlowKeyword[] keywords
    )
    : base(opExpr, body, keywords)
  {
    IsForLoop = isForLoop;
  }

  public bool IsForLoop { get; private set; }

  public static LoopParser Parse(
    StatementReader reader
    )
  {
    TokenTypes.Token forTok = reader.CurrentToken;

    if ((forTok.Text != "for") && (forTok.Text != "while"))
    {
      throw new ParseException(forTok, "Invalid 'for'/'while' statement");
    }
    bool isFor = (reader.CurrentToken.Text == "for");

    if (!reader.Advance())
    {
      return null;
    }

    var expr = ParseControlHeader(reader, forTok);
    if (expr.Expressions == null)
    {
      return null;
    }

    if (isFor)
    {
      // A for header is expected to hold 3 or 1 expressions. Any other count, for example 2, goes
      // to IncrementDepth.
      if ((expr.Expressions.Length != 3) && (expr.Expressions.Length != 1))
      {
        reader.IncrementDepth();
      }
    }
    else if (expr.Expressions.Length != 1)
    { // Expect one condition for a 'while' loop.
      reader.IncrementDepth();
    }

    // The header is parsed before this scope opens; only the body's break and continue keywords
    // are collected.
    using (StatementReader.FlowKeywordCollector collector = reader.CreateFlowCollector(FlowFlags.Break | FlowFlags.Continue))
    {
      Statement2 block = reader.ParseStatement();
      if (block == null)
      {
        return null;
      }

      return new LoopParser(expr, block, isFor, collector.CollectedKeywords);
    }
  }
}
