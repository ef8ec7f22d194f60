/*
 * Parses the text of a C++ declaration into a flat list of signature items: modifier keywords,
 * plain expression tokens, name tokens and bracketed argument lists. It can rename the name tokens
 * and render the items back to text lines. ParseSignature stops at a body "{" or an "=". Each "("
 * is handed to ArgumentList.ReadArgumentList, which consumes tokens from the same enumerator up to
 * the matching ")". Render calls each item's Emit in order on a LineBuilder. LineBuilder records
 * open-parenthesis columns so that continuation lines can be aligned under them or indented by one
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalmeZa;

class ParsedSignature
{
	public readonly SignatureItem[] Items;
	public readonly bool IsMultiline;
	public ParsedSignature(List<SignatureItem> toks, bool isMultiline)
	{
		this.Items = toks.ToArray();
		this.IsMultiline = isMultiline;
	}
	/// <summary>
	/// True only when some argument list holds two or more arguments. For example, "f(int a, int
	/// b)" gives true and "f(int a)" gives false.
	/// </summary>
	public bool HasMultipleArguments
	{
		get
		{
			if (Items == null)
				return false;
			foreach (SignatureItem tok in Items)
				if (tok is ArgumentList && (tok as ArgumentList).Arguments.Length > 1)
					return true;
			return false;
		}
	}
	/// <summary>
	/// Returns null when a "{" or "=" is reached and the matching fail flag is set, when an
	/// argument list is unbalanced or never closed, or when any exception is thrown.
	/// </summary>
	public static ParsedSignature ParseSignature(string methodSignature, SourceCoordinates baseCoord, string idToTreatAsName, bool failIfBodyOrInitializerPresent, bool failIfPartiallyOrFullyDefined)
	{
		try
		{
			ParseTree parser = new ParseTree(null, false);
			List<SignatureItem> toks = new List<SignatureItem>();
			// Set after "::" so that the identifier following a scope qualifier is not marked
			// StartsName. It is cleared again after each argument list.
			bool possibleStatic = false;
			using (IEnumerator<ParseTree.DirectiveLine> peek = parser.e(parser.b(methodSignature, null, 0, int.MaxValue), true, true).GetEnumerator())
			{
				while (peek.MoveNext())
				{
					ParseTree.DirectiveLine tok = peek.Current;
					if (tok.e == "{")
					{
						if (failIfBodyOrInitializerPresent)
							return null;
						break;
					}
					if (tok.e == "(")
					{
						ArgumentList argumentList = ArgumentList.ReadArgumentList(peek);
						if (argumentList == null)
							return null;
						toks.Add(argumentList);
						possibleStatic = false;
					}
					else if (tok.e == "override" || tok.e == "virtual" || tok.e == "static")
					{
						toks.Add(new ModifierItem { Keyword = tok.e, Whitespace = tok.g });
					}
					else if (tok.e == "=")
					{
						if (failIfPartiallyOrFullyDefined)
							return null;
						break;
					}
					else
					{
						// Tokens on the signature's first line are offset from baseCoord's column,
						// while tokens on later lines keep their own column and add the line
						// delta. With baseCoord (10, 4), a first-line token at column 6 gives (10,
						// 10), and a second-line token at column 2 gives (11, 2).
						SourceCoordinates coordinates = SourceCoordinates.Invalid;
						if (tok.a != null)
						{
							if (tok.a.c == 0)
								coordinates = new SourceCoordinates(baseCoord.Line, baseCoord.CharOffset + tok.c.b);
							else
								coordinates = new SourceCoordinates(baseCoord.Line + tok.a.c, tok.c.b);
						}
						if (tok.e == idToTreatAsName)
						{
							// Merges a preceding "~" into the name so a destructor name is kept as one NameToken.
							string namePrefix = "";
							if (toks.Count > 0 && toks[toks.Count - 1] is ExpressionToken && (toks[toks.Count - 1] as ExpressionToken).Text == "~")
							{
								toks.RemoveAt(toks.Count - 1);
								namePrefix = "~";
							}
							toks.Add(new NameToken { Coordinates = coordinates, Text = namePrefix + tok.e });
						}
						else
							toks.Add(new ExpressionToken { Text = tok.e, StartsName = !possibleStatic && tok.c.d == Tokenizer.TokenKind.Identifier, Coordinates = coordinates, LeadingSpace = tok.g });
						if (tok.e == "::")
							possibleStatic = true;
					}
				}
			}
			// IsMultiline depends only on whether the raw text contains a newline.
			return new ParsedSignature(toks, methodSignature.Contains("\n"));
		}
		catch
		{
			return null;
		}
	}
	public LineBuilder Render(CppLanguageEngine src, bool descriptionOnly, int indenationLen, bool tabs, EmitMode mode, string extraIndent = "")
	{
		// The indent unit is one tab or indenationLen spaces. The first NewLine commits a line
		// holding only extraIndent, so the returned lines always begin with that line.
		LineBuilder ret = new LineBuilder(tabs ? "\t" : new string(' ', indenationLen), src.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation, extraIndent);
		ret.NewLine();
		foreach (SignatureItem tok in Items)
			tok.Emit(ret, descriptionOnly, mode);
		return ret;
	}
	/// <summary>
	/// Each name token's text is replaced whole, including any "~" that was merged in during
	/// parsing.
	/// </summary>
	public void ReplaceNameTokens(string fullyQualifiedName)
	{
		foreach (SignatureItem tok in Items)
			if (tok is NameToken)
				(tok as NameToken).Text = fullyQualifiedName;
	}
	public void PrependToNames(string prefix)
	{
		foreach (SignatureItem tok in Items)
			if (tok is NameToken)
				(tok as NameToken).Text = prefix + (tok as NameToken).Text;
	}

	public abstract class SignatureItem
	{
		public abstract void Emit(LineBuilder cssb, bool descriptionOnly, EmitMode mode);
	}

	public class ExpressionToken : SignatureItem
	{
		public SourceCoordinates Coordinates;
		public string Text;
		public string LeadingSpace;
		public bool StartsName;
		public override string ToString()
		{
			return Text;
		}
		public override void Emit(LineBuilder cssb, bool descriptionOnly, EmitMode mode)
		{
			cssb.AppendToken(LeadingSpace, Text);
		}
	}

	public class ModifierItem : SignatureItem
	{
		public string Keyword;
		public string Whitespace;
		public override string ToString()
		{
			return "(" + Keyword + ")";
		}
		public override void Emit(LineBuilder cssb, bool descriptionOnly, EmitMode mode)
		{
			// Inline mode drops override, virtual and static keywords from the output.
			if (mode != EmitMode.Inline)
				cssb.AppendToken(Whitespace, Keyword);
		}
	}

	public class ArgumentList : SignatureItem
	{
		public readonly ArgumentPart[] Arguments;
		public ArgumentList(List<ArgumentPart> toks)
		{
			Arguments = toks.ToArray();
		}
		public override string ToString()
		{
			return "(bracketed expression)";
		}
		public override void Emit(LineBuilder cssb, bool descriptionOnly, EmitMode mode)
		{
			cssb.OpenParen('(');
			for (int n = 0; n < Arguments.Length; ++n)
			{
				if (n > 0)
				{
					cssb.AppendToken("", ", ");
					if (descriptionOnly)
						cssb.NewLine();
				}
				// A null space adds no separator, so the argument follows the "(" or the ", "
				// directly.
				cssb.AppendToken(null, Arguments[n].Text);
				if (!string.IsNullOrEmpty(Arguments[n].DefaultValue))
					cssb.AppendToken(" ", string.Format("/* = {0} */", Arguments[n].DefaultValue));
			}

			cssb.CloseParen(')');
		}

		/// <summary>
		/// Call this just after the "(" has been consumed; it reads up to the ")" that drives curly
		/// below zero. curly counts nested "(" and "[", and angle counts "&lt;". Commas and "="
		/// split only at depth zero. For example, "int a, std::pair&lt;int, int&gt; b = x)" yields
		/// two parts, and the second part carries the default "x".
		/// </summary>
		internal static ArgumentList ReadArgumentList(IEnumerator<ParseTree.DirectiveLine> peek)
		{
			List<ArgumentPart> l = new List<ArgumentPart>();
			ArgumentPart acc = new ArgumentPart();
			bool defaultValue = false;
			int angle = 0;
			int curly = 0;
			while (true)
			{
				if (!peek.MoveNext())
					return null;
				ParseTree.DirectiveLine tok = peek.Current;
				switch (tok.e)
				{
					case "[": case "(": ++curly; break;
					case "<": ++angle; break;
					// An unmatched "]" fails the whole argument list, returning null.
					case "]": if (--curly < 0) return null; break;
					case ")":
						if (--curly < 0)
						{
							// An empty "()" adds no argument, so Arguments.Length is 0 in that
							// case.
							if (acc.Text != null)
								l.Add(acc);
							return new ArgumentList(l);
						}
						break;
					// A stray ">", such as a comparison in a default value, is clamped to zero
					// instead of failing.
					case ">": if (--angle < 0) { angle = 0;  } break;
					case ",": if (angle != 0 || curly != 0) break; l.Add(acc); acc = new ArgumentPart(); defaultValue = false; continue;
					case "=": if (angle != 0 || curly != 0) break; defaultValue = true; continue;
				}

				// Once a top-level "=" is seen, the remaining tokens of the argument go into
				// DefaultValue. In both fields, tokens are joined using each token's original
				// leading whitespace.
				if (defaultValue)
				{
					if (acc.DefaultValue == null)
						acc.DefaultValue = tok.e;
					else
						acc.DefaultValue += tok.g + tok.e;
				}
				else
				{
					if (acc.Text == null)
						acc.Text = tok.e;
					else
						acc.Text += tok.g + tok.e;
				}
			}
		}
		public struct ArgumentPart
		{
			public string Text;
			public string DefaultValue;
		};
	};

	public class NameToken : SignatureItem
	{
		public SourceCoordinates Coordinates;
		public string Text;
		public override string ToString()
		{
			return "(name token)";
		}
		public override void Emit(LineBuilder cssb, bool descriptionOnly, EmitMode mode)
		{
			cssb.AppendToken(" ", Text);
		}
	}

	/// <summary>
	/// Accumulates output lines. current is the line being built and always begins with linePrefix.
	/// parenColumns holds the column just past each open parenthesis, measured without the prefix.
	/// </summary>
	public class LineBuilder
	{
		private readonly string linePrefix;
		private readonly string indentUnit;
		private readonly bool parenthesisBasedIndentation;
		private bool finished;
		private int indentLevel;
		private List<string> lines = new List<string>();
		private bool atLineStart = true;
		private StringBuilder current = new StringBuilder();
		private Stack<int> parenColumns = new Stack<int>();

		public LineBuilder(string indentUnit, bool parenthesisBasedIndentation, string linePrefix)
		{
			this.indentUnit = indentUnit;
			this.parenthesisBasedIndentation = parenthesisBasedIndentation;
			this.linePrefix = linePrefix;
			if (this.linePrefix != null)
				current.Append(this.linePrefix);
		}

		/// <summary>
		/// The first token on a line gets no space. After that, any non-empty space collapses to a
		/// single " ", and a null or empty space adds nothing.
		/// </summary>
		public void AppendToken(string space, string text)
		{
			if (atLineStart)
			{
				current.Append(text);
				atLineStart = false;
				return;
			}
			if (!string.IsNullOrEmpty(space))
				space = " ";
			current.Append(space + text);
		}

		public void NewLine()
		{
			lines.Add(current.ToString());
			current.Length = 0;
			if (linePrefix != null)
				current.Append(linePrefix);
			atLineStart = true;
			// Inside parentheses the indent is the innermost paren column when parenthesis-based
			// indentation is on, and one indent unit otherwise. In both cases indentLevel is
			// ignored.
			if (parenColumns.Count > 0)
			{
				if (parenthesisBasedIndentation)
					current.Append(new string(' ', parenColumns.Peek()));
				else
					current.Append(indentUnit);
				return;
			}
			for (int n = 0; n < indentLevel; n++)
				current.Append(indentUnit);
		}

		public void OpenParen(char c)
		{
			current.Append(c);
			// The prefix is excluded because NewLine re-adds it before the padding. For example,
			// with prefix "  " and current "  void f(", the value pushed is 9 - 2 = 7.
			if (!string.IsNullOrEmpty(linePrefix) && current.ToString().StartsWith(linePrefix))
				parenColumns.Push(current.Length - linePrefix.Length);
			else
				parenColumns.Push(current.Length);
		}

		public void CloseParen(char c)
		{
			current.Append(c);
			// Every CloseParen needs a matching OpenParen, since Pop on an empty stack throws.
			parenColumns.Pop();
		}

		/// <summary>
		/// Finish can be called repeatedly; later calls return the same lines without adding
		/// current again.
		/// </summary>
		public string[] Finish()
		{
			if (!finished)
			{
				lines.Add(current.ToString());
				current.Length = 0;
				if (linePrefix != null)
					current.Append(linePrefix);
				finished = true;
			}
			return lines.ToArray();
		}

		internal void IncreaseIndent()
		{
			indentLevel++;
		}

		internal void DecreaseIndent()
		{
			// Clamped so that extra decreases never make the level negative.
			indentLevel = Math.Max(indentLevel - 1, 0);
		}
	}

	public enum EmitMode
	{
		Full = 0,
		Inline = 1,
	}
}
