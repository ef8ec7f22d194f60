using System;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// Parses Visual GDB projects.Make files
/// </summary>
public class Makefile
{
	internal List<Line> Lines = new List<Line>();			//  Lines that make the file

	public readonly string FilePath;						//  Makefile location

	private const string CommentPrefix = "#";				//  Comment start symbol
	private const string LineSeparator = "\r\n";			//  Separator between file lines

	/// <summary>
	/// Index of the last line of the file
	/// </summary>
	public int LastLineNumber
	{
		get
		{
			if ((this.Lines == null) || (this.Lines.Count == 0))
				return 0;

			return this.Lines[this.Lines.Count - 1].LastLine;
		}
	}

	private string recipePrefix = "\t";						//  Recipe prefix (defaults to a single tab character)

	/// <summary>
	/// Initialize
	/// </summary>
	/// <param name="p">Path to the file to load</param>
	public Makefile(string p)
	{
		FilePath = p;

		// Any read or parse failure is swallowed, so a missing or unreadable file yields an object
		// with whatever lines were parsed before the failure, possibly none.
		try
		{
			string[] lines = File.ReadAllLines(p);

			bool bExpectRecipe = false;

			for (int i = 0; i < lines.Length; i++)
			{
				int si = i;

				string ml;

				// ReadJoinedLines returns the index of the last physical line of a
				// backslash-continued group, so the loop resumes after the whole group; si keeps
				// the first index for the line's range.
				i = Line.ReadJoinedLines(i, ref lines, out ml);

				// Classification order matters: blank and comment lines win first, then
				// directives, so "ifeq a=b" or "export X=1" is stored as a directive and never
				// reaches the assignment test.
				if (CommentLine.IsBlankOrComment(ml))
					this.Lines.Add(new CommentLine(ml, si, i));
				else if (Directive.IsDirectiveLine(ml))
					this.Lines.Add(new Directive(ml, si, i));
				else if (Assignment.IsAssignmentLine(ml))
				{
					Assignment ta = new Assignment(ml, si, i);
					this.Lines.Add(ta);
					// An assignment between a rule and its recipe lines ends the recipe block, so
					// following prefixed lines are not taken as recipe lines.
					bExpectRecipe = false;
					// Only the first character of the .RECIPEPREFIX value is used; an empty value
					// falls back to a tab. The new prefix applies only to lines parsed after this
					// assignment.
					if (ta.Name == ".RECIPEPREFIX")
					{
						string rp = ta.GetValue().TrimStart();
						recipePrefix = (rp.Length > 0) ? rp[0].ToString() : "\t";
					}
				}
				else if (Rule.IsRuleLine(ml))
				{
					this.Lines.Add(new Rule(ml, si, i));
					bExpectRecipe = true;
				}
				else if (bExpectRecipe && Recipe.IsRecipeLine(ml, recipePrefix))
					this.Lines.Add(new Recipe(ml, si, i));
				else
				{
					this.Lines.Add(new PlainLine(ml, si, i));
					bExpectRecipe = false;
				}
			}
		}
		catch (Exception) { }
	}

	/// <summary>
	/// Create the Makefile in memory
	/// </summary>
	/// <param name="lnm">Lines of the Makefile</param>
	/// <param name="p">Path to the makefile</param>
	public Makefile(List<Line> lnm, string p)
	{
		Lines = lnm;
		FilePath = p;
	}

	/// <summary>
	/// Write the file out to the string
	/// </summary>
	/// <returns>Makefile file converted to a string</returns>
	public override string ToString()
	{
		// Every line, including the last, gets a trailing CRLF, so the output always ends with a
		// line break even if the source file did not.
		string d = "";
		foreach (Line li in this.Lines)
			d += li.ToString() + LineSeparator;

		return d;
	}

	/// <summary>
	/// Find a line that is part of a macro on a given line
	/// </summary>
	/// <param name="il">Macro contents</param>
	/// <returns>Index of line that contains this element</returns>
	protected int LineIndexAt(int il)
	{
		// Maps a physical file line number to an index into Lines. Example: entries spanning lines
		// 0, 1-3 and 4 give index 1 for line 2. Numbers past the last line return Count, which
		// callers use as "append at end".
		if (this.Lines.Count == 0)
			return 0;

		// Line numbers past the last physical line of the last entry are past the end.
		if (il > this.LastLineNumber)
			return this.Lines.Count;

		// Scanning starts at index il (or the last entry) because an entry's index can never exceed
		// its first physical line number; lines not found in any entry give 0.
		for (int i = Math.Min(il, this.Lines.Count - 1); i >= 0; i--)
		{
			if ((this.Lines[i].FirstLine <= il) && (this.Lines[i].LastLine >= il))
				return i;
		}

		return 0;
	}

	/// <summary>
	/// Returns flags for the toolchain
	/// </summary>
	/// <param name="fc"></param>
	/// <param name="f"></param>
	/// <param name="fl"></param>
	public void GetCompilerFlags(out string fc, out string f, out string fl)
	{
		// Returns null for any flag variable that has no assignment. The assembler and linker
		// flags each try a second, alternative name.
		fc = GetVariableValue("CFLAGS");

		f = GetVariableValue("ASFLAGS");
		if (f == null)      //  In case does not exist
			f = GetVariableValue("AFLAGS");

		fl = GetVariableValue("LDFLAGS");
		if (fl == null)      //  In case does not exist
			fl = GetVariableValue("LFLAGS");
	}

	/// <summary>
	/// Try to set a variable (add if needed)
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="v">Variable value</param>
	public void AppendVariable(string n, string v)
	{
		SetVariable(n, v, Makefile.AssignOp.Append);
	}

	/// <summary>
	/// Try to set a variable (add if needed)
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="vl">Array to put inline</param>
	/// <param name="sep">Separator</param>
	protected void AppendWords(string n, string[] vl, string sep = " ")
	{
		if (vl == null)
			return;

		string x = string.Join(sep, vl);

		AppendVariable(n, x);
	}

	/// <summary>
	/// Check if this is a build-related string
	/// </summary>
	/// <param name="m">String to check</param>
	/// <returns>True if the string is related to build</returns>
	protected bool IsBuildTarget(string m)
	{
		// Exact string match only; extra whitespace or a different variable spelling is not
		// recognised.
		if (m == "$(BUILD_SHARED_LIBRARY)" || m == "$(BUILD_STATIC_LIBRARY)" ||
		   m == "$(PREBUILT_SHARED_LIBRARY)" || m == "$(PREBUILT_STATIC_LIBRARY)" || m == "$(BUILD_EXECUTABLE)")
			return true;
		else
			return false;
	}

	/// <summary>
	/// Put a variable with a given name into the global pool
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="v">Variable value</param>
	protected void EnsureVariable(string n, string v)
	{
		if (v == null)
			return;

		// Existing assignments are replaced whatever their operator. New ones are appended with :=
		// and placeholder line numbers that InsertLine overwrites.
		if (!TrySetValue(n, v))
			InsertLine(new Assignment(n, v, Makefile.AssignOp.Immediate, 0, 0), (this.Lines.Count == 0) ? 0 : this.LastLineNumber + 1);
	}

	/// <summary>
	/// Find a variable in a Visual GDB Makefile and return its value
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="s">Value splitter</param>
	/// <param name="il">Line to begin the search from</param>
	/// <param name="ie">Line to end the search at</param>
	/// <returns>An array or an individual values of the variable</returns>
	public string[] GetWords(string n, string s = " ", int il = 0, int ie = -1)
	{
		string x = GetVariableValue(n, il, ie);
		if (x == null)
			return null;

		// Empty words are dropped, so repeated separators do not produce blank entries.
		return System.Text.RegularExpressions.Regex.Replace(x, @"\s*\\\r\n\s*", s.Replace("$", "$$")).Split(new string[] { s }, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Find a variable in a Visual GDB Makefile and return its value
	/// </summary>
	/// <param name="p">Variable name</param>
	/// <param name="il">Line to begin the search from</param>
	/// <param name="ie">Line to end the search at</param>
	/// <returns>Variable value</returns>
	public string GetVariableValue(string p, int il = 0, int ie = -1)
	{
		int si = 0;
		if (il > 0)
			si = LineIndexAt(il);

		// The end index is exclusive. Only the first matching assignment in the range is returned;
		// later reassignments and += lines are ignored.
		int ei = this.Lines.Count;
		if (ie >= 0)
			ei = LineIndexAt(ie);

		for (int i = si; i < ei; i++)
		{
			Line ln = this.Lines[i];
			// Names are compared exactly as given here, while TrySetValue and TryAppendValue trim
			// the name first.
			if (ln is Assignment && (ln as Assignment).Name == p)
				return (ln as Assignment).GetValue();
		}

		return null;
	}

	/// <summary>
	/// Try to set a variable (add if needed)
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="vl">Variable value as an array</param>
	/// <param name="s">Values separator</param>
	/// <param name="il">Line to begin the search from</param>
	/// <param name="ie">Line to end the search at</param>
	/// <returns>True if the variable was found and replaced</returns>
	public bool TrySetWords(string n, string[] vl, string s = " ", int il = 0, int ie = -1)
	{
		if (vl == null)
			return false;

		string x = string.Join(s, vl);

		return TrySetValue(n, x, il, ie);
	}

	/// <summary>
	/// Try to add a string to an existing variable
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="v">Value to add</param>
	/// <param name="il">Line to begin the search from</param>
	/// <param name="ie">Line to end the search at</param>
	/// <param name="s">A string to put between the old value and a new one</param>
	/// <returns>True if the variable was found and replaced</returns>
	public bool TryAppendValue(string n, string v, int il = 0, int ie = -1, string s = " ")
	{
		int si = 0;
		if (il > 0)
			si = LineIndexAt(il);

		int ei = this.Lines.Count;
		if (ie >= 0)
			ei = LineIndexAt(ie);

		for (int i = si; i < ei; i++)
		{
			// Only the first matching assignment in the range is changed. The separator is added
			// even when the current value is empty.
			if (this.Lines[i] is Assignment && (this.Lines[i] as Assignment).Name == n.Trim())
			{
				(this.Lines[i] as Assignment).SetValue((this.Lines[i] as Assignment).GetValue() + s + v);

				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Try to set a variable (replace or add if needed)
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="v">Variable value</param>
	/// <param name="il">Line to begin the search from</param>
	/// <param name="ie">Line to end the search at</param>
	/// <returns></returns>
	public bool TrySetValue(string n, string v, int il = 0, int ie = -1)
	{
		int si = 0;
		if (il > 0)
			si = LineIndexAt(il);

		int ei = this.Lines.Count;
		if (ie >= 0)
			ei = LineIndexAt(ie);

		for (int i = si; i < ei; i++)
		{
			// SetValue rebuilds the line text from parsed fields, so a continued multi-line value
			// becomes one line while FirstLine/LastLine keep the old range.
			if (this.Lines[i] is Assignment && (this.Lines[i] as Assignment).Name == n.Trim())
			{
				(this.Lines[i] as Assignment).SetValue(v);

				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Try to set a variable (add if needed)
	/// </summary>
	/// <param name="n">Variable name</param>
	/// <param name="v">Variable value</param>
	public void SetVariable(string n, string v, Makefile.AssignOp o)
	{
		if ((v == null) || (n == null))
			return;

		// The operator o is used only when a new line is created; an existing assignment keeps its
		// own operator.
		if (!TrySetValue(n, v))
			InsertLine(new Assignment(n, v, o, 0, 0), (this.Lines.Count == 0) ? 0 : this.LastLineNumber + 1);
	}

	/// <summary>
	/// Add a new line at the end of the target file
	/// </summary>
	/// <param name="l">Line to add</param>
	protected void AppendLine(Line l)
	{
		// LastLineNumber+1 is a physical line number; LineIndexAt maps it to Count, so the line
		// goes at the end of the list.
		InsertLine(l, LastLineNumber + 1);
	}

	/// <summary>
	/// Insert a new line at the given position
	/// </summary>
	/// <param name="l">Line contents</param>
	/// <param name="i">Index to insert at</param>
	protected void InsertLine(Line l, int i)
	{
		//  Adjust the index to skip any multi-line values
		int li = LineIndexAt(i);

		//  If this is an empty file, add a comment
		if (li == 0 && this.Lines.Count == 0)
		{
			this.Lines.Insert(0, new CommentLine("# Generated by VisualGDB", 0, 0));
			li++;
			i++;
		}

		// The inserted line covers one physical line; every later entry shifts down by one to keep
		// line numbers increasing.
		l.FirstLine = i;
		l.LastLine = i;

		this.Lines.Insert(li, l);
		for (int si = li + 1; si < this.Lines.Count; si++)
		{
			this.Lines[si].FirstLine++;
			this.Lines[si].LastLine++;
		}
	}

	/// <summary>
	/// Subfunction to locate a line starting with a string and return its index
	/// </summary>
	/// <param name="lc">Line to look for</param>
	/// <param name="i">Line to start macro resolving from (faster although can fail if starts from a macro)</param>
	/// <returns>Line index (-1 if not found, a found definition otherwise)</returns>
	public int FindLineNumber(string lc, int i = 0)
	{
		// The search runs backwards from the entry containing line i toward the start of the file,
		// not forwards.
		i = LineIndexAt(i);

		// Clamped so an index equal to Count (past the end) starts from the last entry; an empty
		// list skips the loop and returns -1.
		for (int si = Math.Min(i, this.Lines.Count - 1); si >= 0; si--)
		{
			if (this.Lines[si].ToString().StartsWith(lc))
				return this.Lines[si].FirstLine;
		}
		return -1;
	}

	/// <summary>
	/// Convert the Makefile operator type to a string
	/// </summary>
	/// <param name="a">Type to convert</param>
	/// <returns>String representation</returns>
	public static string AssignOpText(Makefile.AssignOp a)
	{
		switch (a)
		{
			case Makefile.AssignOp.Simple:
				return "=";
			case Makefile.AssignOp.Immediate:
				return ":=";
			case Makefile.AssignOp.Append:
				return "+=";
			case Makefile.AssignOp.Conditional:
				return "?=";
			default:
				// Unknown values print as plain "=".
				return "=";
		}
	}

	/// <summary>
	/// Convert the Makefile system type to a string
	/// </summary>
	/// <param name="p">Type to convert</param>
	/// <returns>String representation</returns>
	public static string DirectiveText(Makefile.DirectiveKind p)
	{
		switch (p)
		{
			case Makefile.DirectiveKind.IfEqual:
				return "ifeq";
			case Makefile.DirectiveKind.IfNotEqual:
				return "ifneq";
			case Makefile.DirectiveKind.IfDefined:
				return "ifdef";
			case Makefile.DirectiveKind.IfNotDefined:
				return "ifndef";
			case Makefile.DirectiveKind.Else:
				return "else";
			case Makefile.DirectiveKind.EndIf:
				return "endif";
			case Makefile.DirectiveKind.Define:
				return "define";
			case Makefile.DirectiveKind.Undefine:
				return "undefine";
			case Makefile.DirectiveKind.EndDefine:
				return "endef";
			case Makefile.DirectiveKind.Include:
				return "include";
			case Makefile.DirectiveKind.OptionalInclude:
				return "-include";
			case Makefile.DirectiveKind.SecondaryInclude:
				return "sinclude";
			case Makefile.DirectiveKind.Override:
				return "override";
			case Makefile.DirectiveKind.Export:
				return "export";
			case Makefile.DirectiveKind.Unexport:
				return "unexport";
			// DirectiveKind.None and unknown values give an empty keyword.
			default:
				return "";
		}
	}

	/// <summary>
	/// There should be a name after this system value
	/// </summary>
	/// <param name="p">Type to check</param>
	/// <returns>True if there should be a name after this</returns>
	public static bool IsBlockDirective(Makefile.DirectiveKind p)
	{
		// Despite the name, this returns true for every kind that takes an argument (including
		// None); only endif, endef and else stand alone.
		if ((p == Makefile.DirectiveKind.EndIf) || (p == Makefile.DirectiveKind.EndDefine) || (p == Makefile.DirectiveKind.Else))
			return false;
		else
			return true;
	}

	/// <summary>
	/// Make file operator type
	/// </summary>
	public enum AssignOp
	{
		Simple,                     //  =
		Append,                     //  +=
		Conditional,                //  ?=
		Immediate,                  //  :=
	}

	/// <summary>
	/// Make file system operator type
	/// </summary>
	public enum DirectiveKind
	{
		None,                       //  Unknown
		IfEqual,                    //  ifeq
		IfNotEqual,                 //  ifneq
		IfDefined,                  //  ifdef
		IfNotDefined,               //  ifndef
		Else,                       //  else
		EndIf,                      //  endif
		Undefine,                   //  undefine
		Define,                     //  define
		EndDefine,                  //  endef
		OptionalInclude,            //  -include
		SecondaryInclude,           //  sinclude
		Include,                    //  include
		Override,                   //  override
		/// <summary>
		/// Enum order drives the first-match loop in TryParseDirective: "undefine" is tested before
		/// "define", and "-include"/"sinclude" before "include".
		/// </summary>
		Export,						//  export
		Unexport,              		//  unexport
	}

	/// <summary>
	/// Abstract file line
	/// </summary>
	public abstract class Line
	{
		protected string rawText;                               //  Line string set at once

		public string Indent = "";								//  File tabulation

		public string Body;                                     //  Line contents
		public string CommentText;                              //  Line comments

		public string Text
		{
			get
			{
				return this.rawText;
			}
			set
			{
				// Setting Text re-splits it into Indent, Body and CommentText; null is stored as
				// an empty string.
				this.rawText = (value != null) ? value : "";
				this.Indent = Makefile.Line.ExtractIndent(this.rawText, out this.Body);
				this.CommentText = Makefile.Line.SplitComment(this.Body, out this.Body);
			}
		}							                            //  Line as a string

		public int FirstLine;                                   //  Index of the first line
		public int LastLine;                                    //  Index of the last line

		public Line(string ml, int i, int ie)
		{
			this.FirstLine = i;
			this.LastLine = ie;
			this.Text = ml;
		}

		/// <summary>
		/// Initialize empty class
		/// </summary>
		/// <param name="i">Start index</param>
		/// <param name="ie">End index</param>
		public Line(int i, int ie)
		{
			this.FirstLine = i;
			this.LastLine = ie;
		}

		/// <summary>
		/// Split at this line of the contents
		/// </summary>
		/// <param name="i">File-line to extract lines</param>
		/// <returns>String at this line</returns>
		public string GetLineText(int i)
		{
			if ((i < 0) || (i < this.FirstLine) || (i > this.LastLine))
				return null;

			// Single-line entries return the whole text; multi-line text is split on CRLF,
			// matching how joined lines were built.
			if ((this.rawText == null) || (this.FirstLine == this.LastLine))
				return this.rawText;

			string[] lines = this.rawText.Split(new string[] { LineSeparator }, StringSplitOptions.None);
			if ((i - this.FirstLine) >= lines.Length)
				return null;

			return lines[i - this.FirstLine];
		}

		/// <summary>
		/// Check if the line is a comment
		/// </summary>
		/// <param name="st">Beginnng of a string</param>
		/// <returns>True if yes</returns>
		public bool StartsWithText(string st)
		{
			return this.ToString().StartsWith(st);
		}

		/// <summary>
		/// Convert this line to a string
		/// </summary>
		/// <returns>Returns header tabulation, line ontentts and line comment</returns>
		protected virtual string BuildText()
		{
			return this.Indent + this.Body + this.CommentSuffix();
		}

		/// <summary>
		/// Get a tabulation string from the line contents
		/// </summary>
		/// <param name="l">Contents to get tabulation from</param>
		/// <param name="ms">Line contents without the tabulation</param>
		/// <returns></returns>
		public static string ExtractIndent(string l, out string ms)
		{
			string t = "";
			ms = l;

			if (string.IsNullOrEmpty(l))
				return t;

			// TrimStart(null) removes all leading Unicode whitespace, not just spaces and tabs.
			ms = l.TrimStart(null);

			if (ms.Length == 0)
				t = l;
			else if ((ms.Length < l.Length) && (l.IndexOf(ms) >= 0))
				t = l.Substring(0, (l.Length - ms.Length));

			return t;
		}

		/// <summary>
		/// Get the trailing whitespace from the line contents
		/// </summary>
		/// <param name="l">Line to parse</param>
		/// <param name="c">Line contents without the trailing whitespace</param>
		/// <returns></returns>
		public static string ExtractTrailingWhitespace(string l, out string c)
		{
			string t = "";
			c = l;

			if (string.IsNullOrEmpty(l))   //    Check if null or empty
				return t;

			c = l.TrimEnd(null);

			if (c.Length == 0)
				t = l;
			else if (c.Length < l.Length)
				t = l.Substring(c.Length);

			return t;
		}

		/// <summary>
		/// Check if line contains additional lines
		/// </summary>
		/// <param name="l">Line to check</param>
		/// <returns>True if does</returns>
		public static bool IsContinuedLine(string l)
		{
			return false;
		}

		/// <summary>
		/// Check if line ends with a backslash
		/// </summary>
		/// <param name="l">Line to check</param>
		/// <returns>True if does</returns>
		protected static bool EndsWithBackslash(string l)
		{
			// Trailing whitespace after the backslash is ignored here, unlike ReadJoinedLines,
			// which needs the backslash as the last character.
			return l.TrimEnd(null).EndsWith("\\");
		}

		/// <summary>
		/// Count number of subsequent lines from VS file line
		/// </summary>
		/// <param name="i">Line to begin at</param>
		/// <param name="ln">File lines</param>
		/// <param name="ms">Output multiline string</param>
		/// <param name="ie">First line index</param>
		/// <returns>Last line index</returns>
		public static int ReadJoinedLinesFromSource(int i, SourceFile ln, ref string ms, out int ie)
		{
			int index = i;

			ie = i;

			int count = ln.j;

			string ls = ms;

			string lso = ms;

			bool b1 = false;

			int le;

			// Walks back to the first line of a continued group, then forward to its last line,
			// building ms from the physical lines along the way.
			while ((i - 1) >= 0)
			{
				le = ln.i(i - 1);
				if (!ln.c(SourceSpan.g(i - 1, 0, i - 1, le)).EndsWith("\\"))
					break;

				b1 = true;

				i--;
			}

			if (b1)
			{
				ie = i;

				i--;

				le = ln.i(ie);
				ls = ln.c(SourceSpan.g(ie, 0, ie, le));

				index = ie;
			}

			while (((index + 1) < count) && (ls.EndsWith("\\")))
			{
				if ((i == index) && (i == ie))
				{
					ms = lso;
				}
				else if (i == index)
				{
					ms = (ms + (LineSeparator + lso));
				}
				else if (ie == index)
				{
					ms = ls;
				}
				else
				{
					ms = (ms + (LineSeparator + ls));
				}

				index++;

				le = ln.i(index);
				ls = ln.c(SourceSpan.g(index, 0, index, le));
			}

			// Adds the final unescaped line of the group when the forward loop stopped on it.
			if (ms.EndsWith("\\") && (!ls.EndsWith("\\")))
			{
				ms = (ms + (LineSeparator + ls));
			}

			return index;
		}

		/// <summary>
		/// Count number of subsequent lines from VS file line
		/// </summary>
		/// <param name="i">Line to begin at</param>
		/// <param name="ln">File lines</param>
		/// <param name="ms">Output multiline string</param>
		/// <returns>Last line index</returns>
		public static int ReadJoinedLines(int i, ref string[] ln, out string ms)
		{
			ms = ln[i];

			int ie = i;

			// A line ending in a backslash pulls in the next line, joined with CRLF. A trailing
			// backslash on the last line of the file has nothing to join.
			while (((ie + 1) < ln.Length) && (ln[ie].EndsWith("\\")))
			{
				ie++;
				ms = (ms + (LineSeparator + ln[ie]));
			}
			return ie;
		}

		/// <summary>
		/// Convert the comment to a string
		/// </summary>
		/// <returns>Comment with a hash symbol at the beginning</returns>
		protected string CommentSuffix()
		{
			if (this.CommentText == null)
				return "";

			// CommentText is stored without "#", so it is added back here.
			return ("#" + this.CommentText);
		}

		/// <summary>
		/// Get a comment from tne line contents
		/// </summary>
		/// <param name="l">Line contents</param>
		/// <param name="c">Comment (minus the # symbol)</param>
		/// <returns>Line contents without a comment</returns>
		protected static string SplitComment(string l, out string c)
		{
			string b = null;
			// Only "#" after the first character goes through the escape scan; a "#" at index 0 is
			// always treated as a comment.
			int ix = l.IndexOf("#");
			if (ix > 0)
			{
				for (int i = ix; (i >= 0) && (i < l.Length); i = ix = l.IndexOf("#", ix + 1))
				{
					int nr = 0;

					// Counts the backslashes directly before "#"; an even count (including zero)
					// means the "#" is not escaped. Example: "a\\#b" has two, so the comment
					// starts there.
					while ((i > 0) && (l[i - 1] == '\\'))
					{
						i--;
						nr++;
					}

					if (nr % 2 == 0)
					{
						break;
					}
				}
			}

			// If every "#" was escaped, ix ends at -1 and the whole line is body. Note the out
			// parameter c gets the body and the return value gets the comment text.
			if (ix >= 0)
			{
				c = l.Substring(0, ix);

				if ((ix + 1) < l.Length)
					b = l.Substring(ix + 1);
				else
					b = "";
			}
			else
			{
				c = l;
			}
			return b;
		}

		/// <summary>
		/// Convert this to a string
		/// </summary>
		/// <returns>String version of this</returns>
		public override string ToString()
		{
			// Text is never null after the setter runs, so stored text is returned unchanged;
			// BuildText is only used when the constructor without text left it null.
			if (this.Text == null)
				return BuildText();

			return this.Text;
		}
	}

	/// <summary>
	/// Regular line or a #-style variable
	/// </summary>
	internal class PlainLine : Makefile.Line
	{
		public PlainLine(string ln, int i, int ie) : base(ln, i, ie) { }

		/// <summary>
		/// Always true: PlainLine is the catch-all for lines no other class accepts.
		/// </summary>
		public static bool IsFallback(string ln) { return true; }
	}

	/// <summary>
	/// A system variable
	/// </summary>
	internal class Directive : Makefile.Line
	{
		/// <summary>
		/// Hash define system variable type
		/// </summary>
		protected Makefile.DirectiveKind kind;

		private readonly string leadingPadding = "";      //  Padding from system variable to new variable contents
		private readonly string trailingPadding = "";     //  Padding from new variable to comment
		protected string argument = "";                   //  New variable contents

		/// <summary>
		/// Initialize and parse a hash element
		/// </summary>
		/// <param name="ml">Line contents</param>
		/// <param name="i">Start index</param>
		/// <param name="ie">End index</param>
		public Directive(string ml, int i, int ie) : base(ml, i, ie)
		{
			//  Get hash type...
			foreach (Makefile.DirectiveKind lt in Enum.GetValues(typeof(Makefile.DirectiveKind)))
			{
				// Every matching kind overwrites the earlier one, so the last match in enum order
				// wins; for "include" both "-include"-free "include" matches alone, and for
				// "ifndef" only "ifndef" matches.
				if (lt != Makefile.DirectiveKind.None)
				{
					string s = Makefile.DirectiveText(lt);

					if (base.Body.StartsWith(s))
					{
						this.kind = lt;
						this.argument = base.Body.Substring(s.Length);
					}
				}
			}

			//  Obtain contents and padding with left and right whitespaces
			this.leadingPadding = Makefile.Line.ExtractIndent(this.argument, out this.argument);
			// A directive with no space before its argument gets one added when printed.
			if (string.IsNullOrEmpty(this.leadingPadding))
				this.leadingPadding = " ";

			this.trailingPadding = Makefile.Line.ExtractTrailingWhitespace(this.argument, out this.argument);
			if (this.trailingPadding == null)
				this.trailingPadding = "";
		}

		/// <summary>
		/// Get hash define variable contents
		/// </summary>
		/// <returns>Returns element contents</returns>
		public string GetArgument()
		{
			return this.argument;
		}

		/// <summary>
		/// Get hash define variable type
		/// </summary>
		/// <returns>Returns element type</returns>
		public Makefile.DirectiveKind GetKind()
		{
			return this.kind;
		}

		/// <summary>
		/// Convert to string
		/// </summary>
		/// <returns>Returns element as string</returns>
		protected override string BuildText()
		{
			return this.Indent + Makefile.DirectiveText(this.kind) + this.leadingPadding + this.argument + this.trailingPadding + this.CommentSuffix();
		}

		/// <summary>
		/// Check if the string is a hash define variable
		/// </summary>
		/// <param name="ln">String to check</param>
		/// <returns>True if it is a hash define variable</returns>
		public static bool IsDirectiveLine(string ln)
		{
			Makefile.DirectiveKind t;
			return Directive.TryParseDirective(ln, out t);
		}

		/// <summary>
		/// Check if the string is a hash define variable
		/// </summary>
		/// <param name="ln">String to check</param>
		/// <param name="t">Returns hash variable type</param>
		/// <returns>True if it is a hash define variable</returns>
		public static bool TryParseDirective(string ln, out Makefile.DirectiveKind t)
		{
			t = Makefile.DirectiveKind.None;

			if (string.IsNullOrEmpty(ln))    //   Check if null or empty
				return false;

			string s = ln.TrimStart(null);

			foreach (Makefile.DirectiveKind j in Enum.GetValues(typeof(Makefile.DirectiveKind)))
			{
				if (j != Makefile.DirectiveKind.None)
				{
					if (Makefile.IsBlockDirective(j))
					{
						// Argument-taking directives need a following space, so a tab separator or
						// a bare keyword like "export" at end of line is not recognised.
						if (s.StartsWith(Makefile.DirectiveText(j) + " "))
						{
							t = j;

							return true;
						}
					}
					else
					{
						string s1 = Makefile.DirectiveText(j);

						if (s1.Length > s.Length)
							continue;

						// Bare keywords must be followed by nothing or a comment; "endif" with
						// trailing text such as "endifx" is rejected.
						string s2 = s.Substring(s1.Length).Trim();

						if (s.StartsWith(s1))
						{
							if ((s2 == "") || (s2.StartsWith("#")))
							{
								t = j;

								return true;
							}
						}
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Regular comment line or an empty line
	/// </summary>
	internal class CommentLine : Makefile.Line
	{
		public CommentLine(string ln, int i, int ie) : base(ln, i, ie) { }

		protected override string BuildText()
		{
			return this.Indent + this.CommentSuffix();
		}

		/// <summary>
		/// Check if this contains a comment or an empty string
		/// </summary>
		/// <param name="ln">Line to check</param>
		/// <returns>True if yes</returns>
		public static bool IsBlankOrComment(string ln)
		{
			if (ln == null)
				return false;

			// Whitespace-only lines count as comment lines, which keeps blank lines and their
			// spacing.
			if (ln.Trim() == "")
				return true;

			return ln.TrimStart(null).StartsWith("#");
		}
	}

	/// <summary>
	/// Makefile recipe
	/// </summary>
	internal class Recipe : Makefile.Line
	{
		public Recipe(string ms, int i, int ie) : base(ms, i, ie) { }

		/// <summary>
		/// Check if the string is a recipe (starts with recipe prefix, that is by default a tab).
		/// </summary>
		/// <param name="ln">String to check</param>
		/// <param name="rp">Recipe prefix (must match, otherwise recipe won't be detected).</param>
		/// <returns>True if it is a recipe line.</returns>
		public static bool IsRecipeLine(string ln, string rp = "\t")
		{
			if (string.IsNullOrEmpty(ln))    //   Check if null or empty
				return false;

			// Only a prefix match is checked; the prefix is kept as part of the stored text.
			return ln.StartsWith(rp);
		}
	}

	/// <summary>
	/// Operator line (contains a column operator)
	/// </summary>
	internal class Rule : Makefile.Line
	{
		/// <summary>
		/// Rule target
		/// </summary>
		public string Target
		{
			get
			{
				return this.targetText;
			}
		}

		/// <summary>
		/// Rule recipe [prerequisites]
		/// </summary>
		public string Prerequisites
		{
			get
			{
				return this.prerequisiteText;
			}
		}

		/// <summary>
		/// Rule target
		/// </summary>
		protected string targetText = "";

		/// <summary>
		/// Rule recipe [prerequisites]
		/// </summary>
		protected string prerequisiteText = "";

		/// <summary>
		/// Initialize and parse a hash element
		/// </summary>
		/// <param name="ml">Line contents</param>
		/// <param name="i">Start index</param>
		/// <param name="ie">End index</param>
		public Rule(string ml, int i, int ie) : base(ml, i, ie)
		{
			//  Get key-value
			string l = base.Body;
			// Only the first colon splits target from prerequisites; later colons, such as in a
			// drive letter, stay in the prerequisites.
			int eq = l.IndexOf(':');
			if (eq >= 0)
			{
				this.targetText = l.Substring(0, eq);
				if ((eq + 1) < l.Length)
					this.prerequisiteText = l.Substring(eq + 1);
			}
		}

		/// <summary>
		/// Convert to string
		/// </summary>
		/// <returns>Returns element as string</returns>
		protected override string BuildText()
		{
			return this.Indent + this.targetText + ":" + this.prerequisiteText + this.CommentSuffix();
		}

		/// <summary>
		/// Check if the string is a column operator variable
		/// </summary>
		/// <param name="ln">String to check</param>
		/// <returns>True if it is a column operator variable</returns>
		public static bool IsRuleLine(string ln)
		{
			if (string.IsNullOrEmpty(ln))    //   Check if null or empty
				return false;

			// A leading tab means a recipe, so tab-indented lines with colons are never rules.
			if (ln.StartsWith("\t"))    //   SB may treat targets as columns when recipes contain colons (file.txt:string.txt)
				return false;

			int c = ln.IndexOf(':');

			int e = ln.IndexOf('=');    //   For QMAKE

			// An "=" before the first colon means an assignment whose value contains a colon, not
			// a rule.
			if ((e >= 0) && (e < c))    //   The equation occured before the column so assume this is QMake
				return false;

			if (c >= 0)
			{
				// A colon followed by "=" is the := operator, not a rule separator.
				if (((c + 1) == ln.Length) || (ln[c + 1] != '='))
					return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Assignment (key/value) line
	/// </summary>
	internal class Assignment : Makefile.Line
	{
		/// <summary>
		///  Operator
		/// </summary>
		public readonly Makefile.AssignOp Operator;

		public readonly string Name = "";                   //  Variable name

		private readonly string namePadding = "";           //  Padding from variable name to value
		private readonly string valuePadding = "";          //  Padding from value to comment
		private readonly string trailingPadding = "";       //  Padding from comment to the end
		private string valueText = "";                      //  Variable value

		/// <summary>
		/// Initialize and parse assignment
		/// </summary>
		/// <param name="ml">Line contents</param>
		/// <param name="i">Start index</param>
		/// <param name="ie">End index</param>
		public Assignment(string ml, int i, int ie) : base(ml, i, ie)
		{
			//  Get key-value
			string l = base.Body;
			// The first "=" decides the split; later "=" signs stay in the value.
			int eq = l.IndexOf('=');

			string k = "";

			if (eq >= 0)
			{
				//  Get Makefile operator type
				if (eq > 0)
				{
					bool b = false;

					foreach (KeyValuePair<char, Makefile.AssignOp> li in Makefile.Assignment.OperatorPrefixes)
					{
						// One character before "=" selects :=, ?= or +=; it is cut from the name
						// so the name stays without the operator char.
						if (l[eq - 1] == li.Key)
						{
							k = l.Substring(0, eq - 1);

							this.Operator = li.Value;

							b = true;

							break;
						}
					}

					if (!b)  //  This is =, not any of the operators
					{
						this.Operator = Makefile.AssignOp.Simple;
						k = l.Substring(0, eq);
					}
				}

				//  Obtain key and key padding with left and right whitespaces
				this.Name = k.Trim();

				if (k.Length > this.Name.Length)
					this.namePadding = k.Substring(this.Name.Length);
				else
					this.namePadding = "";

				//  Obtain value and value, comments padding with left and right whitespaces
				string _2 = l.Substring(eq + 1);
				this.valueText = _2.Trim();

				// IndexOf finds the trimmed value's first position, splitting surrounding
				// whitespace into valuePadding and trailingPadding so the line can be rebuilt with
				// its spacing. An empty value gives index 0, so all whitespace lands in
				// trailingPadding.
				int _6 = _2.IndexOf(this.valueText);

				if (_6 != 0)
					this.valuePadding = _2.Substring(0, _6);
				else
					this.valuePadding = "";

				if ((_6 + this.valueText.Length) < _2.Length)
					this.trailingPadding = _2.Substring(_6 + this.valueText.Length);
				else
					this.trailingPadding = "";
			}
		}

		/// <summary>
		/// Initialize file variable
		/// </summary>
		/// <param name="k">Variable name</param>
		/// <param name="v">Variable value</param>
		/// <param name="t">Operator type</param>
		/// <param name="ln">First line index</param>
		/// <param name="le">Last line index</param>
		public Assignment(string k, string v, Makefile.AssignOp t, int ln, int le) : base(ln, le)
		{
			//  Obtain key and key padding with left and right whitespaces
			this.Name = k.Trim();
			// A new assignment with no padding in its name or value gets single spaces, printing
			// as "NAME := value".
			if (k.Length > this.Name.Length)
				this.namePadding = k.Substring(this.Name.Length);
			else
				this.namePadding = " ";

			//  Obtain value and value, comments padding with left and right whitespaces
			string _13 = v;
			this.valueText = _13.Trim();
			int _15 = _13.IndexOf(this.valueText);

			if (_15 != 0)
				this.valuePadding = _13.Substring(0, _15);
			else
				this.valuePadding = " ";

			if ((_15 + this.valueText.Length) < _13.Length)
				this.trailingPadding = _13.Substring(_15 + this.valueText.Length);
			else
				this.trailingPadding = "";

			this.Operator = t;
		}

		/// <summary>
		/// Update contents (multiline)
		/// </summary>
		/// <param name="v">Lines to use for contents</param>
		public void SetValueFromList(List<string> v)
		{
			if ((v == null) || (v.Count == 0))
			{
				// An empty or null list clears the value but keeps the name and operator.
				this.SetValue(null);

				return;
			}

			string _5 = string.Join(" ", v.ToArray());

			this.SetValue(_5);
		}

		/// <summary>
		/// Update contents (multiline)
		/// </summary>
		/// <param name="v">Lines to use for contents</param>
		public void SetValueFromArray(string[] v)
		{
			if ((v == null) || (v.Length == 0))
			{
				this.SetValue(null);

				return;
			}

			string _5 = string.Join(" ", v);

			this.SetValue(_5);
		}

		/// <summary>
		/// Update contents (one-liner)
		/// </summary>
		/// <param name="v">Lines to use for contents</param>
		public void SetValue(string v)
		{
			if (v == null)
				v = "";

			// The value is trimmed so padding stays in the separate padding fields; Text is
			// rebuilt at once so ToString reflects the change.
			this.valueText = v.Trim();
			base.Text = this.BuildText();
		}

		/// <summary>
		/// Get elemnt contents (one-liner)
		/// </summary>
		/// <returns>Multiline list</returns>
		public List<string> ValueList()
		{
			List<string> v = new List<string>(this.ValueWords());

			return v;
		}

		/// <summary>
		/// Get elemnt contents (multiline)
		/// </summary>
		/// <returns>Multiline list</returns>
		public string[] ValueWords()
		{
			if (string.IsNullOrEmpty(this.valueText))
				return new string[0];           //   No contents

			// Only the space character splits words; tabs and continuation line breaks stay inside
			// words.
			return this.valueText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Long get method that returns value contents
		/// </summary>
		/// <returns>Element value</returns>
		public string GetValue()
		{
			if (this.valueText == null)
				return null;
			else
				return this.valueText;
		}

		/// <summary>
		/// Convert to string
		/// </summary>
		/// <returns>Returns element as string</returns>
		protected override string BuildText()
		{
			// The text of a multi-line assignment collapses to one physical line when rebuilt.
			return base.Indent + this.Name + this.namePadding + Makefile.AssignOpText(this.Operator) + this.valuePadding + this.valueText + this.trailingPadding + this.CommentSuffix();
		}

		/// <summary>
		/// Check if the string is an assignment
		/// </summary>
		/// <param name="ln">String to check</param>
		/// <returns>True if it is an assignment one</returns>
		public static bool IsAssignmentLine(string ln)
		{
			//  Is it an assignment?
			if (string.IsNullOrEmpty(ln))
				return false;

			int c = ln.IndexOf("=");
			bool b = false;

			if (c > 0)
			{
				foreach (KeyValuePair<char, Makefile.AssignOp> p in Makefile.Assignment.OperatorPrefixes)
				{
					if (ln[c - 1] == p.Key)
					{
						c--;
						break;
					}
				}

				// A space inside the name part (e.g. "ifeq a=b") means this is not a simple
				// assignment.
				b = ln.Substring(0, c).Trim().IndexOf(" ") >= 0;
			}

			// Lines starting with "$", a double quote or a single quote are not treated as
			// assignments, nor are lines whose "=" is the first character.
			if ((c > 0) && (!b) && (!ln.TrimStart(null).StartsWith("$")) && (!ln.TrimStart(null).StartsWith("\"")) && (!ln.TrimStart(null).StartsWith("'")))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Characters that may come directly before "=" to form a compound operator.
		/// </summary>
		private static readonly Dictionary<char, Makefile.AssignOp> OperatorPrefixes = new Dictionary<char, Makefile.AssignOp>
		{
			{ ':', Makefile.AssignOp.Immediate },
			{ '?', Makefile.AssignOp.Conditional },
			{ '+', Makefile.AssignOp.Append }
		};
	}
}
