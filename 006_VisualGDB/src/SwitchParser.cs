/*
 * Parses a switch statement. It requires exactly one control expression, then parses the body
 * while collecting break, case and default keywords. Block statements sitting directly in the
 * switch body are marked as case bodies.
 */
using CppEngine.Statements;

public class SwitchParser : ControlStatement
{
  private SwitchParser(
    ControlHeader opExpr,
    Statement2 body,
    FlowKeyword[] keywords
    )
    : base(opExpr, body, keywords)
  {
  }

  public static SwitchParser Parse(
    StatementReader reader
    )
  {
    TokenTypes.Token switchTok = reader.CurrentToken;

    if (switchTok.Text != "switch")
    {
      throw new ParseException(reader.CurrentToken, "Invalid 'switch' statement");
    }

    if (!reader.Advance())
    {
      return null;
    }

    var expr = ParseControlHeader(reader, switchTok);
    if (expr.Expressions == null)
    {
      return null;
    }
    // Unlike the loop parser, a wrong count throws; for example, an empty header gives "found 0".
    if (expr.Expressions.Length != 1)
    {
      throw new ParseException(reader.CurrentToken, "Expected 1 control expression for the 'switch' statement, found " + expr.Expressions.Length.ToString());
    }

    using (StatementReader.FlowKeywordCollector collector = reader.CreateFlowCollector(FlowFlags.Break | FlowFlags.Case | FlowFlags.Default2))
    {
      Statement2 block = reader.ParseStatement();
      if (block == null)
      {
        return null;
      }

      // Only direct block children of a block body are marked, and a non-block body is left
      // unchanged.
      if (block is BlockStatement)
      {
        foreach (Statement2 child in (block as BlockStatement).Statements)
        {
          if (child is BlockStatement)
          {
            (child as BlockStatement).IsCaseBody = true;
          }
        }
      }

      return new SwitchParser(expr, block, collector.CollectedKeywords);
    }
  }
}
