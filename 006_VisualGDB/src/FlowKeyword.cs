/*
 * Represents break, continue, case and default as leaf statements. ParseJump reads the keyword
 * and, for case, the label expression. It checks for the required ";" or ":" and keeps that token
 * as the statement's last token. AssignControl later links the keyword, once only, to its owning
 * control statement. Format pulls case and default labels back one indent level when case contents
 * are indented.
 */
using System;
using System.Collections.Generic;

using CppEngine.Statements;

public class FlowKeyword : Statement2
{
  private readonly TokenTypes.Token m_keyToken;
  private readonly TokenTypes.Token m_endToken;
  private readonly FlowFlags m_kind;
  private readonly ExpressionPart m_expression;
  /// <summary>
  /// Stays null until AssignControl sets it, and it can be set at most once.
  /// </summary>
  private ControlStatement m_controlStatement;

  public FlowKeyword(
    TokenTypes.Token keyToken,
    TokenTypes.Token colonToken,
    FlowFlags kind,
    ExpressionPart expr
    )
  {
    m_keyToken = keyToken;
    // Holds ";" for break and continue, and ":" for case and default.
    m_endToken = colonToken;
    m_kind = kind;
    m_expression = expr;
  }

  /// <summary>
  /// Which of break, continue, case or default this is.
  /// </summary>
  public FlowFlags Kind
  {
    get
    {
      return m_kind;
    }
  }

  public ControlStatement ControlOwner
  {
    get
    {
      return m_controlStatement;
    }
  }

  /// <summary>
  /// Returns null when nothing follows the keyword. An unrecognized keyword throws, reported at the
  /// keyword token.
  /// </summary>
  internal static FlowKeyword ParseJump(
    StatementReader reader
    )
  {
    TokenTypes.Token keyToken = reader.CurrentToken;

    if (!reader.Advance())
    {
      return null;
    }

    ExpressionPart expr = null;

    FlowFlags kind;
    switch (keyToken.Text)
    {
      case "break":
        kind = FlowFlags.Break;
        if (reader.CurrentToken.Text != ";")
        {
          throw new ParseException(reader.CurrentToken, "Expected ';' after 'break'");
        }
        break;
      case "continue":
        kind = FlowFlags.Continue;
        if (reader.CurrentToken.Text != ";")
        {
          throw new ParseException(reader.CurrentToken, "Expected ';' after 'continue'");
        }
        break;
      case "case":
        kind = FlowFlags.Case;
        // The expression stops at ';', '{' or ':'. Only ':' is accepted afterwards, so stopping at
        // either of the other two throws.
        expr = ExpressionPart.ParseUntil(reader, ExpressionPart.StopTokens.Semicolon | ExpressionPart.StopTokens.OpenBrace | ExpressionPart.StopTokens.Colon);
        if (reader.CurrentToken.Text != ":")
        {
          throw new ParseException(reader.CurrentToken, "Expected ':' after the case expression");
        }
        break;
      case "default":
        kind = FlowFlags.Default2;
        if (reader.CurrentToken.Text != ":")
        {
          throw new ParseException(reader.CurrentToken, "Expected ':' after 'default'");
        }
        break;
      default:
        throw new ParseException(keyToken, "Unexpected flow control statement: " + keyToken.Text);
    }

    // The Advance result is ignored, so a keyword ending the input still yields a node.
    TokenTypes.Token colon = reader.CurrentToken;
    reader.Advance();

    return new FlowKeyword(keyToken, colon, kind, expr);
  }

  internal void AssignControl(
    ControlStatement statement
    )
  {
    // A second assignment throws, reported at the keyword token, rather than replacing the owner.
    if (m_controlStatement != null)
    {
      throw new ParseException(m_keyToken, "Control statement already assigned");
    }
    m_controlStatement = statement;
  }

  public override TokenTypes.Token FirstToken
  {
    get
    {
      return m_keyToken;
    }
  }

  public override TokenTypes.Token LastToken
  {
    get
    {
      return m_endToken;
    }
  }

  public override IEnumerable<Statement2> EnumerateChildren()
  {
    yield break;
  }

  public override void Format(
    StatementFormattingSettings settings,
    int indentLevel,
    IWatchEditor writer
    )
  {
    // Example: at indentLevel 2 a case label formats at level 1, and at level 0 Math.Max keeps it
    // at 0.
    if (m_kind == FlowFlags.Case || m_kind == FlowFlags.Default2)
    {
      if (settings.Indentation.IndentCaseContents)
      {
        // Only back-up a little bit, we want them inline with the switch statement.
        indentLevel = Math.Max(0, indentLevel - 1);
      }
    }

    // The case expression is formatted before the base formatting, with this keyword as its
    // statement and no parent bracket.
    if (m_expression != null)
    {
      m_expression.Format(this, null, settings, indentLevel, writer);
    }

    base.Format(settings, indentLevel, writer);
  }
}
