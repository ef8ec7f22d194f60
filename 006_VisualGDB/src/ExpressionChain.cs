/*
 * Represents a lambda-like expression: a capture bracket, optional argument brackets, the
 * expressions that follow, and a body block. ChainBuilder first checks that a node can start such
 * a chain, either as a capture-list bracket or as a postfix chain headed by one. It collects the
 * nodes that follow through TryAppend. Build then splits the first node into captures, optional
 * arguments and remaining expressions. TransferTo instead moves the collected nodes into another
 * list and empties the builder. ApplySpacing formats the captures, arguments and body with the
 * lambda-specific spacing and new-line settings.
 */
using System;
using System.Collections.Generic;

using CppEngine.Statements;

public class ExpressionChain : FormattingNode
{
  /// <summary>
  /// The base span runs from captures.FirstToken to body.LastToken, so both arguments are
  /// dereferenced here and must be non-null.
  /// </summary>
  public ExpressionChain(
    BracketNode captures,
    BracketNode args,
    FormattingNode[] expressions,
    BlockStatement body
    )
    : base(captures.FirstToken, body.LastToken)
  {
    Captures = captures;
    Args = args;
    Expressions = expressions;
    Body = body;
  }

  public BracketNode Captures { get; private set; }

  public BracketNode Args { get; private set; }

  public FormattingNode[] Expressions { get; private set; }

  public BlockStatement Body { get; private set; }

  public override void ApplySpacing(
    Statement2 statement,
    BracketNode parent,
    StatementFormattingSettings settings,
    int indentLevel,
    IWatchEditor writer
    )
  {
    base.ApplySpacing(statement, parent, settings, indentLevel, writer);

    // The captures get null for both before-spacing arguments, and their inner spacing comes from
    // the lambda capture settings.
    if (Captures != null)
    {
      Captures.FormatBracket(
        statement,
        parent,
        settings,
        indentLevel,
        writer,
        null,
        null,
        settings.Spacing.WithinLambdaCaptures,
        settings.Spacing.WithinEmptyLambdaCaptures,
        false,
        BuildState2.Cancelled,
        null
        );
    }

    // Arguments are formatted only when captures are also present. BeforeLambdaArgs fills both
    // before-spacing slots, while the inner spacing reuses the function-parenthesis settings.
    if (Captures != null && Args != null)
    {
      Args.FormatBracket(
        statement,
        parent,
        settings,
        indentLevel,
        writer,
        settings.Spacing.BeforeLambdaArgs,
        settings.Spacing.BeforeLambdaArgs,
        settings.Spacing.WithinFunctionParentheses,
        settings.Spacing.BetweenEmptyFunctionParentheses,
        false,
        BuildState2.Succeeded,
        null
        );
    }

    // The body uses the lambda new-line setting and one extra indent step only when
    // IndentBlockContents is on.
    if (Body != null)
    {
      Body.FormatStatements(
        settings,
        indentLevel,
        writer,
        settings.NewLines.Lambdas,
        settings.Indentation.IndentBlockContents ? 1 : 0
        );
    }
  }

  public class ChainBuilder
  {
    private ChainBuilder(
      FormattingNode expression
      )
    {
      m_sequence = new List<FormattingNode>();
      m_sequence.Add(expression);
    }

    /// <summary>
    /// Index 0 always holds the node that TryCreate accepted; the entries after it come from
    /// TryAppend, in order.
    /// </summary>
    private readonly List<FormattingNode> m_sequence;

    /// <summary>
    /// A bracket must use '[' to qualify. When its content is an ExpressionSequence, any operand
    /// part whose text starts with a digit rejects it, so "[i, 0]" is not a capture list. Any other
    /// content passes unchecked.
    /// </summary>
    private static bool IsCaptureList(BracketNode capture)
    {
      if (capture.Op != '[')
      {
        return false;
      }
      if (capture.First is ExpressionSequence)
      {
        foreach (FormattingNode captureItem in (capture.First as ExpressionSequence).Parts)
        {
          if (!(captureItem is OperandNode))
          {
            continue;
          }
          string captureText = (captureItem as OperandNode).FirstToken.Text;
          if (!String.IsNullOrEmpty(captureText) && (captureText[0] >= '0') && (captureText[0] <= '9'))
          {
            return false;
          }
        }
      }
      return true;
    }

    public static ChainBuilder TryCreate(
      FormattingNode statement
      )
    {
      // Exactly two starting shapes are accepted, a bare capture bracket or a postfix chain whose
      // head is one; anything else returns null.
      if (statement is BracketNode && IsCaptureList(statement as BracketNode))
      {
        return new ChainBuilder(statement);
      }

      if (statement is PostfixChainNode
        && (statement as PostfixChainNode).Head is BracketNode
        && IsCaptureList((statement as PostfixChainNode).Head as BracketNode)
        )
      {
        return new ChainBuilder(statement);
      }

      return null;
    }

    public bool TryAppend(
      FormattingNode statement
      )
    {
      // Null is refused, and so is every operator node except "->". Any other node is appended.
      if (statement == null || (statement is OperatorNode && statement.FirstToken.Text != "->"))
      {
        return false;
      }
      m_sequence.Add(statement);
      return true;
    }

    public void TransferTo(List<FormattingNode> sequence)
    {
      sequence.AddRange(m_sequence);
      m_sequence.Clear();
    }

    public ExpressionChain Build(BlockStatement parentBlock)
    {
      // Worked accessor cases: with none, nothing is taken from the chain. With only "(x)", it
      // becomes the arguments and no expression is added. With "(x)" plus one more, that one
      // becomes the only expression. With three or more, the rest are rebuilt into a new
      // PostfixChainNode that keeps IsTrailing.
      if (m_sequence[0] is PostfixChainNode)
      {
        var chain = m_sequence[0] as PostfixChainNode;
        var captures = chain.Head as BracketNode;
        if (captures == null)
        {
          throw new InvalidOperationException("Invalid state of lambda builder - bad chain");
        }

        BracketNode arg0 = null;
        int i = 0;
        // A leading accessor whose first token is "(" is treated as the argument list, and
        // scanning resumes after it.
        if ((chain.Accessors.Length > 0)
          && (chain.Accessors[0] != null)
          && (chain.Accessors[0].FirstToken.Text == "(")
          )
        {
          arg0 = chain.Accessors[0];
          i = 1;
        }

        List<FormattingNode> exprs = new List<FormattingNode>();
        if (i == (chain.Accessors.Length - 1))
        {
          exprs.Add(chain.Accessors[i]);
        }
        else if (i < chain.Accessors.Length)
        {
          var firstOp = chain.Accessors[i];
          var following = new List<BracketNode>();
          for (int f = i + 1; f < chain.Accessors.Length; f++)
          {
            following.Add(chain.Accessors[f]);
          }

          exprs.Add(new PostfixChainNode(firstOp, following.ToArray(), chain.IsTrailing));
        }
        // The nodes gathered through TryAppend come after any expression split off the chain.
        for (int e = 1; e < m_sequence.Count; e++)
        {
          exprs.Add(m_sequence[e]);
        }
        return new ExpressionChain(captures, arg0, exprs.ToArray(), parentBlock);
      }
      else if (m_sequence[0] is BracketNode)
      {
        var captures = m_sequence[0] as BracketNode;
        var exprs = new List<FormattingNode>();
        for (int e = 1; e < m_sequence.Count; e++)
        {
          exprs.Add(m_sequence[e]);
        }
        return new ExpressionChain(captures, null, exprs.ToArray(), parentBlock);
      }
      else
      {
        // Only the two shapes TryCreate accepts are handled here; anything else throws.
        throw new InvalidOperationException("Invalid state of lambda builder");
      }
    }
  }
}
