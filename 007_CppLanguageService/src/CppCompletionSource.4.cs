/*
 * Rebuilds an access chain such as 'x[i].b' from tokens that arrive right to left, ending at the
 * caret. BuildChain skips to the first identifier and calls ReadLink repeatedly; each call
 * consumes one link, either an identifier with its preceding '.', '->' or '::' or a whole
 * bracketed group, and reports through finished whether tokens ran out. The links are collected
 * backwards and reversed, so TokenChain holds them in source order and GetText can simply
 * concatenate them.
 */
using ZalmeZa;
using System.Collections.Generic;
using System.Text;

internal partial class CppCompletionSource
{
	internal static class TokenChainBuilder
	{
		public class TokenChain
		{
			public ChainLinkData[] Links;

			/// <summary>
			/// Returns null when any link has no text or, with rejectArguments, when a bracketed
			/// link contains a nested call; ToString passes false so such chains can still be
			/// shown.
			/// </summary>
			public string GetText(bool rejectArguments = true)
			{
				if (this.Links == null)
				{
					return null;
				}
				StringBuilder stringBuilder = new StringBuilder();
				foreach (ChainLinkData link in this.Links)
				{
					if (link.Text == null || (link.HasArguments && rejectArguments))
					{
						return null;
					}
					stringBuilder.Append(link.Text);
				}
				return stringBuilder.ToString();
			}

			/// <summary>
			/// Spans from the first link's start to the last link's end; an empty chain gives an
			/// invalid span.
			/// </summary>
			public SourceSpan GetSpan()
			{
				if (this.Links.Length == 0)
				{
					return new SourceSpan(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
				}
				SourceCoordinates start = this.Links[0].Start;
				SourceCoordinates end = this.Links[this.Links.Length - 1].End;
				return new SourceSpan(start, end);
			}

			public override string ToString()
			{
				return this.GetText(false);
			}
		}

		public enum ChainLink
		{
			None = 0,
			Parenthesis = 1,
			Call = 2,
			MemberAccess = 3,
			Subscript = 4
		}

		public struct ChainLinkData
		{
			public ChainLink Kind;

			public SourceCoordinates Start;

			public SourceCoordinates End;

			public string Text;

			public bool HasArguments;
		}

		/// <summary>
		/// An identifier link has kind Parenthesis unless a '.', '-&gt;' or '::' precedes it, which
		/// is folded into its text and start and makes it MemberAccess; e.g. tokens 'b' then '.'
		/// give '.b'.
		/// </summary>
		private static ChainLinkData ReadLink(DirectiveUtilities.LineTokenizer tokenizer, IEnumerator<DirectiveUtilities.TokenPosition> enumerator, out bool finished)
		{
			if (enumerator.Current.Token.d == Tokenizer.TokenKind.Identifier)
			{
				ChainLinkData result = default(ChainLinkData);
				result.Start = enumerator.Current.Start;
				result.End = enumerator.Current.End;
				result.Text = tokenizer.GetTokenText(enumerator.Current);
				result.Kind = ChainLink.Parenthesis;
				finished = !enumerator.MoveNext();
				if (!finished && enumerator.Current.Token.d == Tokenizer.TokenKind.Operator)
				{
					string text = tokenizer.GetTokenText(enumerator.Current);
					if (text == "." || text == "->" || text == "::")
					{
						result.Text = text + result.Text;
						result.Start = enumerator.Current.Start;
						finished = !enumerator.MoveNext();
						result.Kind = ChainLink.MemberAccess;
					}
				}
				return result;
			}
			if (enumerator.Current.Token.d == Tokenizer.TokenKind.Bracket)
			{
				string closing = tokenizer.GetTokenText(enumerator.Current);
				string opening;
				ChainLink kind;
				if (closing == "]")
				{
					opening = "[";
					kind = ChainLink.Subscript;
				}
				else if (closing == ")")
				{
					opening = "(";
					kind = ChainLink.Call;
				}
				else
				{
					finished = false;
					return default(ChainLinkData);
				}
				// For a closing ']' or ')' the tokens are read back to the matching opener,
				// counting nested closers in depth and prepending each token's text; a space is
				// kept between two word-like tokens, so 'unsigned int' is not glued. HasArguments
				// is set when an identifier stands right before a '(' inside the group. Running
				// out before the opener, or any other bracket, gives a None link.
				SourceCoordinates end = enumerator.Current.Start;
				StringBuilder stringBuilder = new StringBuilder(closing);
				int depth = 0;
				bool afterParenthesis = false;
				bool hasArguments = false;
				while (true)
				{
					if (!enumerator.MoveNext())
					{
						finished = true;
						return default(ChainLinkData);
					}
					if (afterParenthesis && enumerator.Current.Token.d == Tokenizer.TokenKind.Identifier)
					{
						hasArguments = true;
					}
					string text = tokenizer.GetTokenText(enumerator.Current);
					afterParenthesis = (text == "(");
					if (text.Length > 0)
					{
						if (IsIdentifierChar(text[text.Length - 1]) && stringBuilder.Length > 0 && IsIdentifierChar(stringBuilder[0]))
						{
							stringBuilder.Insert(0, text + " ");
						}
						else
						{
							stringBuilder.Insert(0, text);
						}
					}
					if (text == closing)
					{
						depth++;
					}
					else if (text == opening)
					{
						if (depth == 0)
						{
							break;
						}
						depth--;
					}
				}
				SourceCoordinates start = enumerator.Current.Start;
				finished = !enumerator.MoveNext();
				return new ChainLinkData
				{
					Text = stringBuilder.ToString(),
					Start = start,
					End = end,
					Kind = kind,
					HasArguments = hasArguments
				};
			}
			finished = false;
			return default(ChainLinkData);
		}

		public static TokenChain BuildChain(DirectiveUtilities.LineTokenizer tokenizer, IEnumerable<DirectiveUtilities.TokenPosition> tokens)
		{
			using (IEnumerator<DirectiveUtilities.TokenPosition> enumerator = tokens.GetEnumerator())
			{
				bool finished = false;
				while (true)
				{
					// Leading non-identifier tokens are skipped; with no identifier at all the
					// result is null.
					if (!enumerator.MoveNext())
					{
						return null;
					}
					if (enumerator.Current.Token.d == Tokenizer.TokenKind.Identifier)
					{
						break;
					}
				}
				List<ChainLinkData> list = new List<ChainLinkData>();
				while (!finished)
				{
					ChainLinkData link = ReadLink(tokenizer, enumerator, out finished);
					if (link.Kind == ChainLink.None)
					{
						break;
					}
					list.Add(link);
					// Only MemberAccess and Subscript links let the chain continue to the left;
					// e.g. tokens 'b', '.', ']', 'i', '[', 'x' yield '.b', '[i]', 'x', reversed to
					// 'x[i].b'.
					if (link.Kind != ChainLink.MemberAccess && link.Kind != ChainLink.Subscript)
					{
						break;
					}
				}
				list.Reverse();
				if (list.Count > 0)
				{
					return new TokenChain
					{
						Links = list.ToArray()
					};
				}
				return null;
			}
		}
	}
}
