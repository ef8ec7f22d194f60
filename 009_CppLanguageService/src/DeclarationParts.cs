/*
 * Parses a C++ declaration of one or more lines into a flat list of parts (words, modifier
 * keywords, parenthesised parameter lists and the name) and renders them back as stub text. Parse
 * tokenizes with CodeModel and hands each '(' to ParameterList.ReadParameters, which consumes
 * tokens up to the matching ')'. Any failure makes Parse return null. Callers can rename or prefix
 * the name parts, and Format then feeds every part to a StubWriter. The writer builds lines,
 * collapses separators and indents continuation lines inside open brackets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CppLanguageService;
using ZalmeZa;

class DeclarationParts
{
	public readonly Part[] Parts;
	public readonly bool IsMultiline;
	public DeclarationParts(List<Part> s, bool isMultiline)
	{
		this.Parts = s.ToArray();
		this.IsMultiline = isMultiline;
	}

	/// <summary>
	/// True when any parameter list holds at least two parameters.
	/// </summary>
	public bool HasBracketedGroup
	{
		get
		{
			if (Parts == null)
				return false;
			foreach (var s in Parts)
				if (s is ParameterList && ((ParameterList)s).Parameters.Length > 1)
					return true;
			return false;
		}
	}

	/// <summary>
	/// coordinates give the position of the declaration's first character. Tokens on the first line
	/// add their offset to its column, while later lines keep their own column. Parsing stops at
	/// '{' or '=' unless failOnBody or failOnAssignment asks for null instead. Any exception also
	/// yields null.
	/// </summary>
	public static DeclarationParts Parse(string declaration, SourceCoordinates coordinates, string name, bool failOnBody, bool failOnAssignment)
	{
		try
		{
			var splitter = new CodeModel(null, false);
			var s = new List<Part>();
			// Set by '::' and cleared by a parameter list. While it is set, words are not flagged
			// as type names, so the part after "Foo::" is not treated as a type.
			bool afterScope = false;
			using (IEnumerator<CodeModel.CodeNode> tokens = splitter.EnumerateTokens(splitter.SplitLines(declaration, null, 0, int.MaxValue), true, true).GetEnumerator())
			{
				while (tokens.MoveNext())
				{
					var t = tokens.Current;
					if (t.Value == "{")
					{
						if (!failOnBody)
							break;
						return null;
					}

					if (t.Value == "(")
					{
						var list = ParameterList.ReadParameters(tokens);
						if (list == null)
							return null;
						s.Add(list);
						afterScope = false;
					}
					else if (t.Value == "override" || t.Value == "virtual" || t.Value == "static")
					{
						s.Add(new Modifier { Keyword = t.Value, LeadingSpace = t.LeadingSpace });
					}
					else
					{
						if (t.Value == "=")
						{
							if (!failOnAssignment)
								break;
							return null;
						}

						SourceCoordinates location = SourceCoordinates.Invalid;
						if (t.Line != null)
						{
							// For example, with coordinates (10, 4), a token at offset 3 on the
							// first line maps to (10, 7), and one at offset 3 on the second line
							// maps to (11, 3).
							if (t.Line.Index == 0)
								location = new SourceCoordinates(coordinates.Line, coordinates.CharOffset + t.Token.Offset);
							else
								location = new SourceCoordinates(coordinates.Line + t.Line.Index, t.Token.Offset);
						}

						if (t.Value == name)
						{
							// A '~' just before the name is merged into it, so a destructor name
							// keeps its tilde.
							string tilde = "";
							if (s.Count > 0 && s[s.Count - 1] is Word && ((Word)s[s.Count - 1]).Text == "~")
							{
								s.RemoveAt(s.Count - 1);
								tilde = "~";
							}
							s.Add(new NameToken { Location = location, Text = tilde + t.Value });
						}
						else
							s.Add(new Word { Text = t.Value, IsTypeName = !afterScope && t.Token.Category == CharClassifier.KeywordCategory.Identifier, Location = location, LeadingSpace = t.LeadingSpace });

						if (t.Value == "::")
							afterScope = true;
					}
				}
			}
			// Whether the declaration is multiline depends only on whether the raw text contains a
			// newline.
			return new DeclarationParts(s, declaration.Contains("\n"));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Starts with NewLine, so the returned lines always begin with one holding only linePrefix.
	/// The indent unit is a tab or indentSize spaces.
	/// </summary>
	public StubWriter Format(CppLanguageServiceObject languageService, bool multiline, int indentSize, bool useTabs, RenderMode mode, string linePrefix = "")
	{
		var writer = new StubWriter(useTabs ? "\t" : new string(' ', indentSize), languageService.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation, linePrefix);
		writer.NewLine();
		foreach (var part in this.Parts)
			part.Emit(writer, multiline, mode);
		return writer;
	}

	public void SetNameText(string text)
	{
		foreach (var part in this.Parts)
			if (part is NameToken)
				((NameToken)part).Text = text;
	}

	public void PrefixNames(string prefix)
	{
		foreach (var part in this.Parts)
			if (part is NameToken)
				((NameToken)part).Text = prefix + ((NameToken)part).Text;
	}

	public abstract class Part
	{
		public abstract void Emit(StubWriter writer, bool multiline, RenderMode mode);
	}

	public class Word : Part
	{
		public SourceCoordinates Location;
		public string Text;
		public string LeadingSpace;
		public bool IsTypeName;

		public override string ToString()
		{
			return Text;
		}

		public override void Emit(StubWriter writer, bool multiline, RenderMode mode)
		{
			writer.Append(LeadingSpace, Text);
		}
	}

	public class Modifier : Part
	{
		public string Keyword;
		public string LeadingSpace;

		public override string ToString()
		{
			return "(" + Keyword + ")";
		}

		public override void Emit(StubWriter writer, bool multiline, RenderMode mode)
		{
			// Modifiers are dropped when rendering an implementation.
			if (mode != RenderMode.Implementation)
				writer.Append(LeadingSpace, Keyword);
		}
	}

	public class ParameterList : Part
	{
		public readonly Parameter[] Parameters;

		public ParameterList(List<Parameter> parameters)
		{
			this.Parameters = parameters.ToArray();
		}

		public override string ToString()
		{
			return "(bracketed expression)";
		}

		public override void Emit(StubWriter writer, bool multiline, RenderMode mode)
		{
			writer.OpenBracket('(');
			for (int i = 0; i < Parameters.Length; i++)
			{
				if (i > 0)
				{
					writer.Append("", ", ");
					if (multiline)
						writer.NewLine();
				}
				writer.Append(null, Parameters[i].TypeText);
				if (!string.IsNullOrEmpty(Parameters[i].DefaultValue))
					writer.Append(" ", string.Format("/* = {0} */", Parameters[i].DefaultValue));
			}
			writer.CloseBracket(')');
		}

		/// <summary>
		/// Expects the opening '(' to be consumed already and reads through the matching ')'. It
		/// splits on ',' and '=' only when both the ()[] depth and the &lt;&gt; depth are zero. It
		/// returns null if the tokens run out or a ']' closes more than was opened. "()" yields an
		/// empty list because TypeText stays null.
		/// </summary>
		internal static ParameterList ReadParameters(IEnumerator<CodeModel.CodeNode> tokens)
		{
			var parameters = new List<Parameter>();
			Parameter current = new Parameter();
			bool inDefaultValue = false;
			int bracketDepth = 0;
			int angleDepth = 0;
			while (true)
			{
				if (!tokens.MoveNext())
					return null;

				var t = tokens.Current;
				switch (t.Value)
				{
					case "(":
					case "[":
						bracketDepth++;
						break;
					case "<":
						angleDepth++;
						break;
					case "]":
						if (--bracketDepth < 0)
							return null;
						break;
					case ")":
						if (--bracketDepth < 0)
						{
							if (current.TypeText != null)
								parameters.Add(current);
							return new ParameterList(parameters);
						}
						break;
					case ">":
						// Clamping keeps a stray '>' from driving the angle depth negative, which
						// would otherwise block later top-level splits.
						if (--angleDepth < 0)
							angleDepth = 0;
						break;
					case ",":
						if (angleDepth == 0 && bracketDepth == 0)
						{
							parameters.Add(current);
							current = new Parameter();
							inDefaultValue = false;
							continue;
						}
						break;
					case "=":
						if (angleDepth == 0 && bracketDepth == 0)
						{
							inDefaultValue = true;
							continue;
						}
						break;
				}

				if (inDefaultValue)
				{
					if (current.DefaultValue == null)
						current.DefaultValue = t.Value;
					else
						current.DefaultValue += t.LeadingSpace + t.Value;
				}
				else if (current.TypeText == null)
					current.TypeText = t.Value;
				else
					current.TypeText += t.LeadingSpace + t.Value;
			}
		}

		public struct Parameter
		{
			public string TypeText;
			public string DefaultValue;
		}
	}

	public class NameToken : Part
	{
		public SourceCoordinates Location;
		public string Text;

		public override string ToString()
		{
			return "(name token)";
		}

		public override void Emit(StubWriter writer, bool multiline, RenderMode mode)
		{
			// The name gets one space before it unless it starts a line.
			writer.Append(" ", Text);
		}
	}

	/// <summary>
	/// Builds the current line in a StringBuilder and starts every line with linePrefix.
	/// bracketColumns holds the column just past each open bracket, measured without the prefix,
	/// for aligning continuation lines.
	/// </summary>
	public class StubWriter
	{
		readonly string linePrefix;
		readonly string indentUnit;
		readonly bool alignToParenthesis;
		bool finished;
		int indentLevel;
		List<string> lines = new List<string>();
		bool atLineStart = true;
		StringBuilder current = new StringBuilder();
		Stack<int> bracketColumns = new Stack<int>();

		public StubWriter(string indentUnit, bool alignToParenthesis, string linePrefix)
		{
			this.indentUnit = indentUnit;
			this.alignToParenthesis = alignToParenthesis;
			this.linePrefix = linePrefix;
			if (this.linePrefix != null)
				current.Append(this.linePrefix);
		}

		/// <summary>
		/// Any non-empty separator becomes exactly one space, and null or empty adds nothing. The
		/// first text on a line gets no separator.
		/// </summary>
		public void Append(string separator, string text)
		{
			if (atLineStart)
			{
				current.Append(text);
				atLineStart = false;
				return;
			}
			if (!string.IsNullOrEmpty(separator))
				separator = " ";
			current.Append(separator + text);
		}

		public void NewLine()
		{
			lines.Add(current.ToString());
			current.Length = 0;
			if (linePrefix != null)
				current.Append(linePrefix);
			atLineStart = true;
			// Inside a bracket, a new line aligns to the column after the innermost open bracket
			// when alignToParenthesis is on, and gets one indent unit otherwise. indentLevel
			// applies only outside brackets. For example, with prefix "//", "//void f(" pushes 7,
			// so continuation lines get 7 spaces after the prefix.
			if (bracketColumns.Count > 0)
			{
				if (alignToParenthesis)
				{
					current.Append(new string(' ', bracketColumns.Peek()));
					return;
				}
				current.Append(indentUnit);
				return;
			}
			if (indentLevel > 0)
			{
				for (int i = 0; i < indentLevel; i++)
					current.Append(indentUnit);
			}
		}

		public void OpenBracket(char bracket)
		{
			current.Append(bracket);
			if (!string.IsNullOrEmpty(linePrefix) && current.ToString().StartsWith(linePrefix))
			{
				bracketColumns.Push(current.Length - linePrefix.Length);
				return;
			}
			bracketColumns.Push(current.Length);
		}

		/// <summary>
		/// Pops without checking the character, so every call must pair with an earlier
		/// OpenBracket.
		/// </summary>
		public void CloseBracket(char bracket)
		{
			current.Append(bracket);
			bracketColumns.Pop();
		}

		/// <summary>
		/// The current line is flushed only on the first call. Later calls return the same lines
		/// and leave out anything appended since.
		/// </summary>
		public string[] ToLines()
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

		internal void Indent()
		{
			indentLevel++;
		}

		internal void Outdent()
		{
			// Never lets the indent level go below zero.
			indentLevel = Math.Max(indentLevel - 1, 0);
		}
	}

	public enum RenderMode
	{
		Declaration = 0,
		Implementation = 1,
	}
}
