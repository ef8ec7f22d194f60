/*
 * Applies C++ spacing rules to expression nodes. Each node's Format passes a token and the
 * whitespace it should get to Out.SetName, which writes the change through IWatchEditor.
 * OperatorNode picks spacing from its own text and from its neighbours in the node array it is
 * handed, so the rules that depend on context only apply when a caller passes that array and
 * index. PostfixChainNode holds a head followed by bracket groups, and chooses call, subscript,
 * cast or plain parenthesis spacing for each group.
 * ConstructorInitializerNode.TryGroupInitializers rewrites a node list in place, folding a ':
 * a(1), b(2)' tail into one node whose Format lays out the initializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;
using Token = TokenTypes.Token;

public abstract class FormattingNode : ExpressionPart {
	public FormattingNode(Token startToken, Token endToken) : base(startToken, endToken) {
	}
}
public class OperandNode : FormattingNode {
	public OperandNode(Token token) : base(token, token) {
	}
}
public class FunctionNameNode : FormattingNode {
	public readonly Token OpenParenthesis;
	/// <summary>
	/// The node spans from StartToken to the last element of Tokens, so Tokens must not be empty.
	/// The left token is kept apart as the opening parenthesis whose preceding space Format
	/// controls.
	/// </summary>
	public FunctionNameNode(Token StartToken, Token[] Tokens, Token left) : base(StartToken, Tokens[Tokens.Length - 1]) {
		this.OpenParenthesis = left;
	}
	public override void Format(Statement2 Statement, BracketNode Enclosing, StatementFormattingSettings Settings, int Indent, IWatchEditor Out) {
		base.Format(Statement, Enclosing, Settings, Indent, Out);
		// Only a real "(" is changed, and KeepWhitespaces lets the spacing already written stay.
		if (OpenParenthesis.Text == "(" && !OpenParenthesis.KeepWhitespaces) {
			Out.SetName(OpenParenthesis, Settings.Spacing.AfterFunctionNames ? " " : "");
		}
	}
}
public class OperatorNode : FormattingNode {
	public OperatorNode(Token token) : base(token, token) {
	}
	public override void Format(Statement2 Statement, BracketNode Enclosing, StatementFormattingSettings Settings, int Indent, IWatchEditor Out) {
		// With no neighbour array, both neighbours are null and '<' or '>' is always skipped. Only
		// the operator's own space can change, for commas and for '::' or '->'.
		FormatOperatorSpacing(Statement, Enclosing, Settings, Indent, Out, null, -1);
	}
	public void FormatOperatorSpacing(Statement2 Statement, BracketNode Enclosing, StatementFormattingSettings Settings, int Indent, IWatchEditor Out, ExpressionPart[] Nodes, int NodeIndex) {
		base.Format(Statement, Enclosing, Settings, Indent, Out);
		bool isUnary = false;
		// NodeIndex locates this node in Nodes; at either end of the array the matching neighbour
		// is null.
		ExpressionPart previousNode = Nodes == null || NodeIndex == 0 ? null : Nodes[NodeIndex - 1];
		ExpressionPart nextNode = Nodes == null || NodeIndex == Nodes.Length - 1 ? null : Nodes[NodeIndex + 1];
		// A following call or subscript chain is judged by its head, so in 'a * f(x)' the '*' sees
		// the operand f.
		while (nextNode is PostfixChainNode)
			nextNode = (nextNode as PostfixChainNode).Head;
		bool isPreviousOperator = false, isNextOperator = false;
		StatementFormattingSettings.SpacingMode spacing = Settings.Spacing.BinaryOperators;
		// Setting isPreviousOperator stops the default case from changing the space between
		// 'operator' and the symbol.
		if (previousNode != null && previousNode.LastToken.Text == "operator") {
			// Operator overloading, like "operator&&".
			isPreviousOperator = true;
		}
		string str = this.FirstToken.Text;
		switch(str) {
		// Comma spacing comes straight from BeforeCommas and AfterCommas and returns early,
		// skipping the binary-operator handling.
		case ",":
			if (!this.FirstToken.KeepWhitespaces) {
				Out.SetName(this.FirstToken, Settings.Spacing.BeforeCommas ? " " : "");
			}
			if (nextNode != null && !nextNode.FirstToken.KeepWhitespaces) {
				Out.SetName(nextNode.FirstToken, Settings.Spacing.AfterCommas ? " " : "");
			}
			return;
		case ".":
		case "::":
		case "->":
			if (Settings.Spacing.RemoveSpacesAroundScopeOperators) {
				// A '.' with nothing before it, or right after a comma, is left as written, as in
				// '{ .x = 1, .y = 2 }'.
				if (!(FirstToken.Text == "." && (previousNode == null || previousNode.LastToken.Text == ","))) {
					if (!FirstToken.KeepWhitespaces) {
						Out.SetName(FirstToken, "");
					}
					if (nextNode != null && !nextNode.FirstToken.KeepWhitespaces) {
						Out.SetName(nextNode.FirstToken, "");
					}
				}
			}
			break;
		case "!":
		case "~":
			isUnary = true;
			// '!' and '~' always take the prefix branch, because isUnary is set before jumping to
			// the shared '--' handling.
			goto case "--";
		case "++":
		case "--":
			// Prefix/postfix.
			if (Settings.Spacing.RemoveSpacesAroundUnaryOperators) {
				// A '++' or '--' after a node that is not an operator is postfix, as in 'i ++';
				// otherwise it is prefix.
				if (!isUnary && previousNode != null && !(previousNode is OperatorNode)) {
					// Postfix, remove spaces before it.
					if (!this.FirstToken.KeepWhitespaces) {
						Out.SetName(this.FirstToken, "");
					}
				} else {
					// Prefix, remove spaces after it.
					if (nextNode != null && (isUnary || !(nextNode is OperatorNode)) && !nextNode.FirstToken.KeepWhitespaces) {
						// After '++' or '--', a following operator node keeps its leading space.
						// After '!', '~' or unary '-', that space is removed anyway.
						Out.SetName(nextNode.FirstToken, "");
					}
				}
			}
			break;
		case "-":
			// Unary minus.
			if (previousNode == null || previousNode is OperatorNode) {
				isUnary = true;
				goto case "--";
			}
			// A '-' after an operand is binary and falls to the default case with BinaryOperators
			// spacing.
			goto default;
		case "?":
			// '?' and ':' only change the spacing mode here; the default case does the actual
			// spacing.
			spacing = Settings.Spacing.ConditionalOperator;
			goto default;
		case ":":
			spacing = Settings.Spacing.ConditionalOperator;
			goto default;
		case "=":
			spacing = Settings.Spacing.AssignmentOperator;
			goto default;
		case "*":
		case "&":
		case "&&":
			// When the next node is an operand, only a numeric literal gives binary spacing. So 'a
			// * 2' is spaced, while 'a * b' or 'int * p' keeps the spacing it has.
			if(nextNode is OperandNode) {
				string nextText = nextNode.FirstToken.Text;
				if(!string.IsNullOrEmpty(nextText) && nextText[0] >= '0' && nextText[0] <= '9') {
					goto default;
				}
				break;
			}
			// Before a bracket, a function name, the end of the expression, '<', '>', ',', '=',
			// '...' or the same symbol again (as in 'char **'), the symbol is left untouched.
			if (nextNode is BracketNode || nextNode == null || nextNode is FunctionNameNode
				|| (nextNode != null && (nextNode.FirstToken.Text == "<" || nextNode.FirstToken.Text == ">"
				|| nextNode.FirstToken.Text == "," || nextNode.FirstToken.Text == "=" || nextNode.FirstToken.Text == "..."))
				|| (nextNode is OperatorNode && nextNode.FirstToken.Text == this.FirstToken.Text)) {
				// Pointer suffix.
				break;
			} else if(previousNode is OperatorNode && previousNode.FirstToken.Text == this.FirstToken.Text) {
				// The second of a doubled symbol, such as the later '*' in '**p', is also left
				// untouched.
				break;
			}
			goto default;
		case "<":
		case ">":
			// A '<' with a later '>', or a '>' with an earlier '<', counts as an angle-bracket
			// pair and is not spaced.
			if (ShouldSkipAngleBracket(Nodes, NodeIndex)) {
				break;
			}
			// When a neighbour ends with the same symbol, as with two '>' nodes side by side, the
			// space between them is not changed.
			isPreviousOperator = isPreviousOperator || previousNode != null && previousNode.LastToken.Text == this.LastToken.Text;
			isNextOperator = isNextOperator || nextNode != null && nextNode.LastToken.Text == this.LastToken.Text;
			goto default;
		case "...":
			break;
		default:
			// RemoveSpaces clears the space before the next node and, only when there is a left
			// neighbour, the space before this operator.
			if (spacing == StatementFormattingSettings.SpacingMode.RemoveSpaces) {
				if (!this.FirstToken.KeepWhitespaces && previousNode != null && !isPreviousOperator) {
					Out.SetName(this.FirstToken, "");
				}
				if (nextNode != null && !nextNode.FirstToken.KeepWhitespaces && !isNextOperator) {
					Out.SetName(nextNode.FirstToken, "");
				}
			} else if(spacing == StatementFormattingSettings.SpacingMode.InsertSpaces) {
				if (!this.FirstToken.KeepWhitespaces && this.FirstToken.Whitespaces == "" && previousNode != null
					&& !isPreviousOperator) {
					Out.SetName(this.FirstToken, " ");
				}
				if (nextNode != null && !nextNode.FirstToken.KeepWhitespaces && nextNode.FirstToken.Whitespaces == ""
					&& !isNextOperator) {
					Out.SetName(nextNode.FirstToken, " ");
				}
			}
			break;
		}
	}
	/// <summary>
	/// Returns true when the angle symbol has a partner: for '&lt;' it scans later nodes for an
	/// OperatorNode '&gt;', for '&gt;' it scans earlier nodes for '&lt;'. Without a node array it
	/// also returns true. E.g. in 'vector', '&lt;', 'int', '&gt;' the '&lt;' at index 1 finds
	/// '&gt;' at index 3.
	/// </summary>
	private bool ShouldSkipAngleBracket(ExpressionPart[] Nodes, int NodeIndex) {
		string currentString = FirstToken.Text, previousString;
		int delta;
		switch (currentString) {
		case "<":
			delta = 1;
			previousString = ">";
			break;
		case ">":
			delta = -1;
			previousString = "<";
			break;
		default:
			return false;
		}
		if (Nodes == null || NodeIndex < 0 || NodeIndex > Nodes.Length)
			return true;
		int startSearch = NodeIndex + delta;
		while (startSearch >= 0 && startSearch < Nodes.Length) {
			if (Nodes[startSearch] is OperatorNode && Nodes[startSearch].FirstToken.Text == previousString)
				return true;
			startSearch += delta;
		}
		return false;
	}
}
public class PlainNode : FormattingNode {
	public PlainNode(Token token) : base(token, token) {
	}
}
public class PostfixChainNode : FormattingNode {
	public readonly FormattingNode Head;
	public readonly BracketNode[] Accessors;
	/// <summary>
	/// Records whether an identifier directly follows the last bracket; Format uses this to
	/// recognise a C cast such as '(int) x'.
	/// </summary>
	public readonly bool IsTrailing;

	/// <summary>
	/// The node spans from the head to the last accessor's closing token, or covers just the head
	/// when there are no accessors.
	/// </summary>
	public PostfixChainNode(FormattingNode head, BracketNode[] accessors, bool isTrailing) : base(
		head.FirstToken, accessors.Length == 0 ? head.LastToken : accessors[accessors.Length - 1].LastToken) {
		this.Head = head;
		this.Accessors = accessors;
		this.IsTrailing = isTrailing;
	}

	/// <summary>
	/// Collects each bracket group that directly follows head in expression context; a bracket that
	/// fails to parse makes the result null. A chain is returned even with no brackets.
	/// </summary>
	internal static FormattingNode ParseChain(StatementReader reader, FormattingNode head) {
		List<BracketNode> brackets = new List<BracketNode>();
		BracketNode bracket;
		while(!reader.IsExhausted && BracketNode.IsOpening(reader.CurrentToken.Text, DeclarationContext.Expression)) {
			bracket = BracketNode.Parse(reader, DeclarationContext.Expression);
			if(bracket == null)
				return null;
			brackets.Add(bracket);
		}
		bool isTrailing = !reader.IsExhausted && reader.CurrentToken.Info.Kind == Lexer.TokenKind.Identifier;
		return new PostfixChainNode(head, brackets.ToArray(), isTrailing);
	}

	/// <summary>
	/// Index -1 stands for the head, which counts only when it is itself a bracket; indices past
	/// the accessors give null.
	/// </summary>
	private BracketNode GetBoundingToken(int Index) {
		if (Index == -1) {
			return Head as BracketNode;
		}
		if (Index < Accessors.Length)
			return Accessors[Index];
		return null;
	}
	/// <summary>
	/// Counts consecutive brackets from Start that share the first one's opening character, or
	/// returns 0 when Start holds no bracket. E.g. head '(a)' with accessors '(b)', '[c]': from -1
	/// it sees '(', '(' then '[' and returns 2.
	/// </summary>
	private int GetLastTokenIndex(int Start) {
		int i = Start;
		BracketNode boundingToken = GetBoundingToken(Start);
		if (boundingToken == null)
			return 0;
		while (true) {
			BracketNode token = GetBoundingToken(Start);
			if (token == null || token.OpeningChar != boundingToken.OpeningChar)
				return Start - i;
			Start++;
		}
	}
	public override void Format(Statement2 Statement, BracketNode Enclosing, StatementFormattingSettings Settings, int Indent, IWatchEditor Out) {
		base.Format(Statement, Enclosing, Settings, Indent, Out);
		// An operand followed by brackets is formatted as a call or subscript chain like
		// 'f(x)[i]'. 'return' and 'throw' are excluded, so their brackets get the run-based
		// spacing below.
		if (Accessors.Length != 0 && Head is OperandNode && Head.FirstToken.Text != "return" && Head.FirstToken.Text != "throw") {
			Char prevChar = '\0';
			foreach (BracketNode token in Accessors) {
				switch (token.OpeningChar) {
				case '(':
					// Call parentheses use AfterFunctionNames for the space before them, whether
					// they are empty or not.
					token.FormatBracket(Statement, Enclosing, Settings, Indent, Out,
						Settings.Spacing.AfterFunctionNames, Settings.Spacing.AfterFunctionNames, Settings.Spacing.WithinFunctionParentheses,
						Settings.Spacing.BetweenEmptyFunctionParentheses, false, BuildState2.Succeeded, null);
					break;
				case '[':
					// prevChar makes the second subscript of 'a[i][j]' use GroupSquareBrackets.
					token.FormatBracket(Statement, Enclosing, Settings, Indent, Out,
						Settings.Spacing.BeforeSquareBrackets, Settings.Spacing.BeforeEmptySquareBrackets,
						Settings.Spacing.WithinSquareBrackets, Settings.Spacing.WithinEmptySquareBrackets,
						prevChar == '[' && Settings.Spacing.GroupSquareBrackets, BuildState2.Failed, null);
					break;
				default:
					token.Format(Statement, Enclosing, Settings, Indent, Out);
					break;
				}
				prevChar = token.OpeningChar;
			}
			return;
		}
		// Otherwise brackets are handled in runs that share an opening character, starting at the
		// head when it is a bracket.
		if (Accessors != null) {
			int i = 0;
			if (Head is BracketNode) {
				i = -1;
			} else {
				Head.Format(Statement, Enclosing, Settings, Indent, Out);
			}
			while (i < Accessors.Length) {
				int lastIndex = GetLastTokenIndex(i);
				if (lastIndex <= 0)
					break;
				for (int j = 0; j < lastIndex; j++) {
					BracketNode boundingToken = GetBoundingToken(j + i);
					if (boundingToken == null)
						break;
					if (boundingToken.OpeningChar == '[') {
						boundingToken.FormatBracket(Statement, Enclosing, Settings, Indent, Out,
							Settings.Spacing.BeforeSquareBrackets, Settings.Spacing.BeforeEmptySquareBrackets,
							Settings.Spacing.WithinSquareBrackets,
							Settings.Spacing.WithinEmptySquareBrackets,
							j != 0 && Settings.Spacing.GroupSquareBrackets, BuildState2.Failed, null);
					} else if (boundingToken.OpeningChar == '(') {
						bool isCast;
						// A lone parenthesis is a cast only if it ends the chain and an identifier
						// follows. With head '(int)', no accessors and IsTrailing set,
						// GetLastTokenIndex(-1) is 1 and i + 1 == 0 == Accessors.Length. In a
						// longer run such as '(T)(x)', the first parenthesis is the cast.
						if (lastIndex == 1) {
							isCast = i + lastIndex == Accessors.Length && IsTrailing;
						} else {
							isCast = j == 0;
						}
						if (isCast) {
							// Casts get WithinCCast inside and AfterCCast after, while other
							// parentheses get WithinParenthesizedExpression. Neither sets the
							// space before the bracket.
							boundingToken.FormatBracket(Statement, Enclosing, Settings, Indent, Out, null, null,
								Settings.Spacing.WithinCCast, Settings.Spacing.WithinCCast, false,
								BuildState2.Running, Settings.Spacing.AfterCCast);
						} else {
							boundingToken.FormatBracket(Statement, Enclosing, Settings, Indent, Out, null, null,
								Settings.Spacing.WithinParenthesizedExpression,
								Settings.Spacing.WithinParenthesizedExpression, false, BuildState2.Pending, null);
						}
					} else {
						boundingToken.Format(Statement, Enclosing, Settings, Indent, Out);
					}
				}
				// i moves past the whole run, so each bracket is formatted once.
				i += lastIndex;
			}
		}
	}
}
public class GenericNode : FormattingNode {
	public GenericNode(Token startToken, Token endToken) : base(startToken, endToken) {

	}
}
public class PairNode : FormattingNode {
	public PairNode(Token startToken, Token endToken) : base(startToken, endToken) {
	}
}
public class TokenNode : FormattingNode {
	public TokenNode(Token token) : base(token, token) {
	}
}

public class ConstructorInitializerNode : FormattingNode {
	public readonly MemberInitializer[] Initializers;
	/// <summary>
	/// The list must hold at least one initializer, since element 0 is read. The node spans from
	/// the first separator to the last initializer's closing bracket.
	/// </summary>
	public ConstructorInitializerNode(List<MemberInitializer> Initializers) : base(Initializers[0].Separator.FirstToken, Initializers[Initializers.Count - 1].Prefix.LastToken) {
		this.Initializers = Initializers.ToArray();
	}
	/// <summary>
	/// Checks only the first comma at or after Index, or the end of Nodes, and tries to read the
	/// nodes before it as one initializer. On success Index moves to that comma or to Nodes.Count;
	/// on failure Index stays and a default with null Value is returned.
	/// </summary>
	private static MemberInitializer FirstIndexOfComma(List<FormattingNode> Nodes, ref int Index, OperatorNode ChainOperator) {
		for (int i = Index; i <= Nodes.Count; i++) {
			if(i >= Nodes.Count || (Nodes[i] is OperatorNode && Nodes[i].FirstToken.Text == ",")) {
				var result = ParseComponentSuffix(Nodes, Index, ChainOperator, i);
				if(result.Value == null)
					break;
				Index = i;
				return result;
			}
		}
		return default(MemberInitializer);
	}

	private static MemberInitializer ParseComponentSuffix(List<FormattingNode> Nodes, int Index,
		OperatorNode ChainOperator, int Last) {
		BracketNode suffix;
		List<FormattingNode> expression;
		// An initializer must end in a bracket, either a bare BracketNode or the last accessor of
		// a PostfixChainNode. An empty segment ends in the separator itself and fails here.
		if (Nodes[Last - 1] is BracketNode || Nodes[Last - 1] is PostfixChainNode) {
			suffix = Nodes[Last - 1] as BracketNode;
			expression = new List<FormattingNode>();
			for (int i = Index; i < Last - 1; i++)
				expression.Add(Nodes[i]);
			if(Nodes[Last - 1] is PostfixChainNode) {
				PostfixChainNode chain = Nodes[Last - 1] as PostfixChainNode;
				if(chain.Accessors == null || chain.Accessors.Length == 0)
					return default(MemberInitializer);
				suffix = chain.Accessors[chain.Accessors.Length - 1];
				// The final accessor becomes Prefix and the rest stays as Value: 'x(a)' gives
				// Value 'x', while 'v[0](a)' gives a new chain 'v[0]'.
				if(chain.Accessors.Length == 1) {
					expression.Add(chain.Head);
				} else {
					List<BracketNode> newAccessors = new List<BracketNode>(chain.Accessors);
					newAccessors.RemoveAt(newAccessors.Count - 1);
					PostfixChainNode newNode = new PostfixChainNode(chain.Head, newAccessors.ToArray(),
						chain.IsTrailing);
					expression.Add(newNode);
				}
			}
			if(expression.Count == 0)
				return default(MemberInitializer);
			ExpressionPart tokenNode;
			// Several nodes before the bracket, as in 'ns', '::', 'x(a)', are wrapped in one
			// ExpressionSequence.
			if(expression.Count == 1)
				tokenNode = expression[0];
			else
				tokenNode = new ExpressionSequence(expression.ToArray());
			return new MemberInitializer() { Separator = ChainOperator, Prefix = suffix, Value = tokenNode };
		}
		return default(MemberInitializer);
	}

	/// <summary>
	/// Looks, outside any '?:' ternary, for a chain ending in '(' that is followed by ':', then
	/// reads comma-separated initializers up to the end of Nodes. Only when every initializer
	/// parses and the list reaches the end are the nodes from the colon on replaced and true
	/// returned. Otherwise Nodes is unchanged.
	/// </summary>
	internal static bool TryGroupInitializers(List<FormattingNode> Nodes) {
		int ternaryLevel = 0;
		for (int i = 0; i < Nodes.Count; ++i) {
			if (Nodes[i] is OperatorNode) {
				if (Nodes[i].FirstToken.Text == "?") {
					++ternaryLevel;
				} else if (Nodes[i].FirstToken.Text == ":") {
					// The depth is clamped at zero, so an unmatched ':' does not make later nodes
					// look nested.
					ternaryLevel = Math.Max(0, ternaryLevel - 1);
				}
			}
			if (ternaryLevel == 0 && Nodes[i] is PostfixChainNode) {
				PostfixChainNode operatorCall = Nodes[i] as PostfixChainNode;
				if (operatorCall.Accessors.Length == 0 || operatorCall.Accessors[operatorCall.Accessors.Length - 1].OpeningChar != '(')
					continue;
				int colonIndex = i + 1;
				if (colonIndex >= Nodes.Count || !(Nodes[colonIndex] is OperatorNode)
					|| Nodes[colonIndex].FirstToken.Text != ":")
					continue;
				List<MemberInitializer> components = new List<MemberInitializer>();
				int j = colonIndex + 1;
				while (true) {
					// The separator is the node just before j: the colon on the first pass, then
					// each comma.
					MemberInitializer component = FirstIndexOfComma(Nodes, ref j, Nodes[j - 1] as OperatorNode);
					if(component.Value == null)
						break;
					components.Add(component);
					// E.g. 'Foo(int a)', ':', 'x(a)', ',', 'y(2)': the first pass stops at the
					// comma with j = 3, the second reaches the end with j = 5, and the four nodes
					// from index 1 become one ConstructorInitializerNode.
					if (j >= Nodes.Count) {
						Nodes.RemoveRange(colonIndex, Nodes.Count - colonIndex);
						Nodes.Add(new ConstructorInitializerNode(components));
						return true;
					}
					if (j < Nodes.Count && Nodes[j] is OperatorNode && Nodes[j].FirstToken.Text == ",") {
						j++;
					} else {
						break;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Formats each initializer's value and bracket, then spaces the separator and value by the
	/// MemberInitializers layout. A ':' separator uses BeforeConstructorColon, while commas use
	/// BeforeCommas.
	/// </summary>
	public override void Format(Statement2 Statement, BracketNode Enclosing, StatementFormattingSettings Settings,
		int Indent, IWatchEditor Out) {
		base.Format(Statement, Enclosing, Settings, Indent, Out);
		if (Initializers == null)
			return;
		string beforeCommas = Settings.Spacing.BeforeCommas ? " " : "";
		string afterCommas = Settings.Spacing.AfterCommas ? " " : "";
		string beforeColon = Settings.Spacing.BeforeConstructorColon ? " " : "";
		foreach (MemberInitializer component in Initializers) {
			component.Value.Format(Statement, Enclosing, Settings, Indent, Out);
			component.Prefix.Format(Statement, Enclosing, Settings, Indent, Out);
			switch (Settings.NewLines.MemberInitializers) {
				case StatementFormattingSettings.MemberInitializerLayout.StartLinesWithCommas:
					// The separator gets Out.SetIndex with Indent + 1, and the value after it gets
					// AfterCommas spacing, even after the colon. KeepWhitespaces is not checked in
					// this layout.
					Out.SetIndex(component.Separator.FirstToken, Indent + 1);
					Out.SetName(component.Value.FirstToken, afterCommas);
					break;
				case StatementFormattingSettings.MemberInitializerLayout.EndLinesWithCommas:
					Out.SetName(component.Separator.FirstToken, component.Separator.FirstToken.Text == ":"
						? beforeColon : beforeCommas);
					// Here the separator gets its before-spacing and the value gets Out.SetIndex
					// with Indent + 1.
					Out.SetIndex(component.Value.FirstToken, Indent + 1);
					break;
				case StatementFormattingSettings.MemberInitializerLayout.NormalizeSpaces:
					// Only this layout respects KeepWhitespaces.
					if (!component.Separator.FirstToken.KeepWhitespaces) {
						Out.SetName(component.Separator.FirstToken, component.Separator.FirstToken.Text == ":"
							? beforeColon : beforeCommas);
					}
					if (!component.Value.FirstToken.KeepWhitespaces) {
						Out.SetName(component.Value.FirstToken, afterCommas);
					}
					break;
			}
		}
	}
	/// <summary>
	/// Separator is the ':' or ',' before an initializer, Value is the expression before its
	/// bracket, and Prefix is that bracket, e.g. ',', 'y', '(2)'.
	/// </summary>
	public struct MemberInitializer {
		public OperatorNode Separator;
		public ExpressionPart Value;
		public BracketNode Prefix;
	}
}
