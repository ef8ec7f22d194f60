/*
 * Parses a try statement and formats it. Parse requires "try" and a block, then reads catch
 * clauses for as long as "catch" follows. Format lays out the try block with control-block
 * new-line settings and then formats each catch in order. StartToken and EndToken span from the
 * try keyword to the last catch, or to the try block when there are no catches.
 */
using System.Collections.Generic;

using CppEngine.Statements;

public class TryParser : Statement2
{
  public TryParser(
    TokenTypes.Token tryToken,
    BlockStatement tryBlock,
    CatchStatement[] catches
    )
  {
    TryToken = tryToken;
    TryBlock = tryBlock;
    CatchBlocks = catches;
  }

  public TokenTypes.Token TryToken { get; private set; }

  public BlockStatement TryBlock { get; private set; }

  public CatchStatement[] CatchBlocks { get; private set; }

  public static TryParser Parse(
    StatementReader reader
    )
  {
    if (reader.CurrentToken.Text != "try")
    {
      throw new ParseException(reader.CurrentToken, "Invalid 'try' statement");
    }
    TokenTypes.Token tryToken = reader.CurrentToken;

    if (!reader.Advance())
    {
      return null;
    }

    BlockStatement tryBlock = BlockStatement.Parse(reader);
    if (tryBlock == null)
    {
      return null;
    }

    List<CatchStatement> catches = new List<CatchStatement>();
    // The loop stops at the first token that is not "catch" or at the end of input, so zero
    // catches gives an empty array. Any catch that fails to parse makes the whole statement null.
    while (!reader.IsExhausted && (reader.CurrentToken.Text == "catch"))
    {
      CatchStatement temp = CatchStatement.Parse(reader);
      if (temp == null)
      {
        return null;
      }
      catches.Add(temp);
    }

    return new TryParser(tryToken, tryBlock, catches.ToArray());
  }

  public override void Format(
    StatementFormattingSettings settings,
    int indentLevel,
    IWatchEditor writer
    )
  {
    base.Format(settings, indentLevel, writer);

    // A writer layout of StepKind3.Out selects the NewControlBlocks setting instead of
    // ControlBlocks for the try block.
    bool isNested = (writer.Layout == StepKind3.Out);
    bool isBlockStart = settings.Indentation.IndentBlockContents;

    TryBlock.FormatStatements(
      settings,
      indentLevel,
      writer,
      (isNested ? settings.NewLines.NewControlBlocks : settings.NewLines.ControlBlocks),
      (isBlockStart ? 1 : 0)
      );

    foreach (CatchStatement block in CatchBlocks)
    {
      block.Format(settings, indentLevel, writer);
    }
  }

  public override TokenTypes.Token StartToken
  {
    get
    {
      return TryToken;
    }
  }

  public override TokenTypes.Token EndToken
  {
    get
    {
      // The end is the last catch's EndToken; only without catches does the try block's last token
      // mark the end.
      if (CatchBlocks.Length > 0)
      {
        return CatchBlocks[CatchBlocks.Length - 1].EndToken;
      }

      return TryBlock.LastToken;
    }
  }

  /// <summary>
  /// Yields the try block, then the catch clauses.
  /// </summary>
  public override IEnumerable<Statement2> EnumerateChildren()
  {
    yield return TryBlock;
    foreach (CatchStatement block in CatchBlocks)
    {
      yield return block;
    }
  }
}
