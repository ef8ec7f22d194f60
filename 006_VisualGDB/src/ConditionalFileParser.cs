/*
 * Reads a line-oriented file into a flat list of SourceLine records, dropping blank and '#' lines
 * and interpreting '%' directives. %if, %elsif, %else and %endif keep a stack of ConditionalBlock
 * whose expressions are checked against mActiveDefines. A line is emitted only when every open
 * block is active, unless mIgnoreConditions is set. Leading whitespace is tracked with a stack of
 * earlier indentation strings, and the depth of that stack becomes each line's Indent. %include
 * parses another file recursively and splices its lines in, shifted by the current depth, while
 * problems are appended to Errors instead of stopping the parse.
 */
using Dravidor.PropertyEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public class ConditionalFileParser
{
	private readonly HashSet<string> mActiveDefines;
	private readonly bool mIgnoreConditions;
	private readonly IStringTransformer mPropertySource;

	public IEnumerable<ProcessingError> Errors
	{
		get { return mErrors; }
	}

	private List<ProcessingError> mErrors = new List<ProcessingError>();

	protected ConditionalFileParser(HashSet<string> definedSymbols, IStringTransformer propertySource, bool ignoreConditions)
	{
		mActiveDefines = definedSymbols ?? new HashSet<string>();
		mIgnoreConditions = ignoreConditions;
		mPropertySource = propertySource;
	}

	/// <summary>
	/// Returns the leading run of tabs and spaces; a line made only of whitespace is returned
	/// whole.
	/// </summary>
	private static string GetIndentation(string line)
	{
		if (line == null)
			return "";

		for (int i = 0; i < line.Length; i++)
		{
			if (line[i] != '\t' && line[i] != ' ')
				return line.Substring(0, i);
		}

		return line;
	}

	/// <summary>
	/// Evaluates strictly left to right with no precedence; a symbol is true when it is in
	/// mActiveDefines or, with a leading '!', when it is not. With defines {A}, "A || B &amp;&amp;
	/// C" gives true, then true||false=true, then true&amp;&amp;false=false. An empty expression
	/// leaves currentValue null so .Value throws, and ParseFile records that as an error.
	/// </summary>
	private bool EvaluateExpression(string text)
	{
		bool? currentValue = null;

		string currentOperator = null;
		string[] tokens = text.Split(' ', '\t');
		foreach (string token in tokens)
		{
			if(token == "")
				continue;

			if (token == "&&" || token == "||")
			{
				currentOperator = token;
				continue;
			}

			bool newValue;
			if (token.StartsWith("!"))
				newValue = !mActiveDefines.Contains(token.TrimStart('!'));
			else
				newValue = mActiveDefines.Contains(token);

			if (!currentValue.HasValue)
			{
				currentValue = newValue;
				continue;
			}

			switch (currentOperator)
			{
				case "&&":
					currentValue = currentValue.Value && newValue;
					break;
				case "||":
					currentValue = currentValue.Value || newValue;
					break;
			}
		}

		return currentValue.Value;
	}

	protected void AddError(string message, TargetBacktraceEntry entry)
	{
		mErrors.Add(new ProcessingError(message, entry));
	}

	/// <summary>
	/// Indent counts nesting levels; ToString renders each level as four spaces.
	/// </summary>
	public struct SourceLine
	{
		public int Indent;
		public string Text;
		public TargetBacktraceEntry Location;
		public override string ToString()
		{
			return new string(' ', Indent * 4) + Text;
		}
	}

	class ConditionalBlock
	{
		public string Expression;
		public bool IsActive;
		bool FoundTrue = false;

		public override string ToString()
		{
			return Expression;
		}

		/// <summary>
		/// Call order matters: FoundTrue is latched from the state before this branch, so once any
		/// branch was active, a later %elsif or %else stays inactive.
		/// </summary>
		public void Update(bool? newState)
		{
			if (IsActive)
				FoundTrue = true;

			if (newState == null)
				IsActive = !FoundTrue;
			else
				IsActive = !FoundTrue && newState.Value;
		}
	}

	protected SourceLine[] ParseFile(string path)
	{
		string[] rawLines = File.ReadAllLines(path);

		List<SourceLine> lines = new List<SourceLine>();

		Stack<string> IndentationStack = new Stack<string>();
		string currentIndentation = "";
		Stack<ConditionalBlock> conditionalCompilationStack = new Stack<ConditionalBlock>();
		for (int i = 0; i < rawLines.Length; ++i)
		{
			string indentation = GetIndentation(rawLines[i]);
			string comment = rawLines[i].Trim();
			string includePath = null;

			// Blank lines and '#' lines are dropped before indentation is looked at, so they never
			// open or close a level.
			if (comment == "" || comment.StartsWith("#"))
				continue;
			else if (comment.StartsWith("%"))
			{
				bool unrecognized = false;
				// The keyword is everything before the first space or tab and the trimmed rest is
				// the expression, which stays null for a bare keyword such as %else.
				int index = comment.IndexOfAny(new[] { ' ', '\t' });

				string keyword = null;
				string expression = null;
				if (index != -1)
				{
					keyword = comment.Substring(0, index).Trim();
					expression = comment.Substring(index).Trim();
				}
				else
					keyword = comment.Trim();

				// Failures such as %endif, %elsif or %else with no open %if (an empty stack) are
				// recorded with the 1-based line number, and the directive is otherwise ignored.
				try
				{
					if (keyword == "%if")
						conditionalCompilationStack.Push(new ConditionalBlock() { Expression = expression, IsActive = EvaluateExpression(expression) });
					else if (keyword == "%endif")
						conditionalCompilationStack.Pop();
					else if (keyword == "%elsif")
						conditionalCompilationStack.Peek().Update(EvaluateExpression(expression));
					else if (keyword == "%else")
						conditionalCompilationStack.Peek().Update(null);
					else if (keyword == "%include")
						includePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), mPropertySource?.Transform(expression) ?? expression));
					else
						unrecognized = true;
				}
				catch (Exception ex)
				{
					AddError(ex.Message, new TargetBacktraceEntry() { RawFilePath = path, LineNumber = i + 1 });
				}

				// Handled conditional directives stop here and take no part in indentation;
				// %include lines and unrecognized '%' lines go on, the latter kept as ordinary
				// text.
				if (!unrecognized && includePath == null)
					continue;
			}

			// Indentation is checked before the condition filter, so lines inside inactive blocks
			// still move the indentation state.
			if (indentation != currentIndentation)
			{
				// On a dedent, levels deeper than the new indentation are popped, and a level
				// equal to it is popped too because it was pushed when that level was left. Lines
				// at "", "\t", "" push "" and then pop it, giving Indent 0, 1, 0.
				if (indentation.Length < currentIndentation.Length)
				{
					while (IndentationStack.Count > 0)
					{
						string topIndentation = IndentationStack.Peek();
						if (topIndentation.Length > indentation.Length)
								IndentationStack.Pop();
						else if (!indentation.StartsWith(topIndentation))
						{
							AddError("Inconsistent line indentation", new TargetBacktraceEntry() { RawFilePath = path, LineNumber = i + 1 });
							break;
						}
						else if (indentation == topIndentation)
						{
							IndentationStack.Pop();
							break;
						}
						else
							break;
					}
				}
				else if (indentation.StartsWith(currentIndentation))
					IndentationStack.Push(currentIndentation);
				else
				{
					// Whitespace that does not extend the current indentation is reported and the
					// line dropped, leaving currentIndentation unchanged.
					AddError("Inconsistent line indentation", new TargetBacktraceEntry() { RawFilePath = path, LineNumber = i + 1 });
					continue;
				}

				currentIndentation = indentation;
			}

			if (conditionalCompilationStack.Count(b => !b.IsActive) > 0 && !mIgnoreConditions)
				continue;

			if (includePath != null)
			{
				// Included lines keep their own file locations; the depth of the %include line is
				// added to theirs.
				foreach (var line in ParseFile(includePath))
				{
					var mod = line;
					mod.Indent += IndentationStack.Count;
					lines.Add(mod);
				}
			}
			else
				lines.Add(new SourceLine() {
					Location = new TargetBacktraceEntry() {RawFilePath = path, LineNumber = i + 1},
					Text = comment,
					Indent = IndentationStack.Count });
		}

		return lines.ToArray();
	}

	/// <summary>
	/// Splits with SizeFormatter.SplitKeyValue and trims both halves; a null half stays null.
	/// </summary>
	public static KeyValuePair<string, string> ParseKeyValue(string text, char separator, string defaultValue = null)
	{
		KeyValuePair<string, string> pair = SizeFormatter.SplitKeyValue(text, separator, defaultValue, null);
		return new KeyValuePair<string, string>(pair.Key?.Trim(), pair.Value?.Trim());
	}
}
