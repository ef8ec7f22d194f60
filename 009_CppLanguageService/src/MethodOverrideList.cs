/*
 * Offers a completion list of inheritable methods. Committing an entry rewrites the current line
 * as an `override` declaration whose default body forwards the call to the base-class method. When
 * the current file has a separate counterpart file, the current line gets only a `;`-terminated
 * declaration, and a `className::`-qualified definition holding the body is inserted into the
 * counterpart. `OverrideWriter` emits the body text. `TryCommit` chooses between the inline and
 * split layouts and performs the edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDBExtensibility;

class MethodOverrideList : ExpansionListBase
{
	public MethodOverrideList(TextContext om, int line, int ch, SnippetData apiFunctions)
		: base(om, line, ch)
	{
		// Methods are copied and sorted by name with `string.CompareTo`, so every index that other
		// members receive refers to this sorted order, not to the order in `apiFunctions`.
		List<SnippetData.SnippetItem> methods = apiFunctions.Methods.ToList();
		methods.Sort((x, y) => x.Name.CompareTo(y.Name));
		className = apiFunctions.ClassName;
		overloads = methods.ToArray();
	}

	readonly SnippetData.SnippetItem[] overloads;
	readonly string className;

	public override int Count { get { return overloads.Length; } }

	public override int Priority { get { return 0; } }

	public override bool IsCommittable { get { return true; } }

	protected override bool ShowsEditor { get { return false; } }

	public override string GetDetails(int index, bool bUseShortFormat, out string defaultValue, out string typeName, out EventHandler onChange)
	{
		defaultValue = typeName = null;
		onChange = null;
		return overloads[index].Description;
	}

	public override string GetSignature(int index)
	{
		// Joins parameter names with a bare comma, so `Foo` with parameters `a` and `b` shows as
		// `Foo(a,b)`; unnamed parameters appear as empty slots here, unlike in the generated body.
		return overloads[index].Name + "(" + string.Join(",", overloads[index].Parameters.Select(it => it.Name).ToArray()) + ")";
	}

	public override int GetImageIndex(int index)
	{
		return 72;	// Method
	}

	public override string GetDisplayText(int index)
	{
		return overloads[index].Name;
	}

	public override bool IsSelectable(int index)
	{
		return false;
	}

	public override bool CanCommit(int index)
	{
		return true;
	}

	protected override int GetSortOrder(int index)
	{
		return 0;
	}

	class OverrideWriter
	{
		SnippetData.SnippetItem snippet;
		public OverrideWriter(SnippetData.SnippetItem method) { snippet = method; }

		/// <summary>
		/// Writes ` {`, then, unless the `EmptyBody` flag is set, one indented forwarding call,
		/// then a closing `}` on its own line; with `EmptyBody` set the braces enclose only a blank
		/// line.
		/// </summary>
		public void WriteBody(CodeBuilder.CodeWriter tb)
		{
			tb.Append(" ", "{");

			if ((snippet.Flags & SnippetData.ReturnStyle.EmptyBody) == 0)
			{
				tb.Indent();
				tb.NewLine();
				// Unless `NoReturnValue` is set the call is returned, e.g. base `B`, name `f`,
				// parameters `x` and unnamed gives `return B::f(x, arg2);`.
				if ((snippet.Flags & SnippetData.ReturnStyle.NoReturnValue) == 0)
				{
					tb.Append(null, "return");
					tb.Append(" ", snippet.BaseClass);
				}
				else
					tb.Append(null, snippet.BaseClass);

				tb.Append(null, "::");

				tb.Append(null, snippet.Name);
				tb.Append(null, "(");
				for (int i = 0; i < snippet.Parameters.Length; i++)
				{
					string argName = snippet.Parameters[i].Name;
					// Unnamed parameters get 1-based placeholder names, so the third unnamed one
					// becomes `arg3`.
					if (string.IsNullOrEmpty(argName))
						argName = "arg" + (i + 1).ToString();
					if (i == 0)
						tb.Append(null, argName);
					else
					{
						tb.Append(null, ",");
						tb.Append(" ", argName);
					}
				}
				tb.Append(null, ")");
				tb.Append(null, ";");
				tb.Unindent();
			}
			tb.NewLine();
			tb.Append(null, "}");
			tb.NewLine();
		}
	}

	public override bool TryCommit(IVsTextView tv, string cmd, int idx, int pdwState, char ch, out string cmdOut)
	{
		SnippetData.SnippetItem method = overloads[idx];

		CodeBuilder cb = CodeBuilder.Create(method.Description, new SourceCoordinates(0, 0), method.Name, false, false);
		string lineText;
		// Reads from the start of the list's line to the start of the next one, so the text can
		// carry a line break; it is stripped next, and a null result becomes an empty string.
		tv.GetTextStream(m_lineNum, 0, m_lineNum + 1, 0, out lineText);
		lineText = lineText?.TrimEnd('\r', '\n')?.TrimEnd() ?? "";

		string functionOverride = ArgumentNormalizer.Normalize(lineText);

		CodeBuilder.CodeWriter tb = cb.CreateWriter(Context.LanguageService, cb.Origin, Context.Buffer, Context.Position, CodeBuilder.WriteMode.Declaration, functionOverride);
		tb.Append(" ", "override");

		// A counterpart that resolves to this same file is treated as absent, so the body is
		// written inline instead.
		string oldBody = Context.GetCounterpartFile(true);
		if (oldBody == Context.FilePath)
			oldBody = null;

		OverrideWriter bld = new OverrideWriter(method);
		string[] foundBody = null;
		if (oldBody == null)
		{
			if (Context.LanguageService.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.NoNewLinesForBraces)
				tb.NewLine();
			bld.WriteBody(tb);
		}
		else
		{
			// In split mode the declaration ends with `;`, and the prefix added next makes the
			// definition writer emit a class-qualified name.
			tb.Append("", ";");
			cb.AppendPrefix(className + "::");
			CodeBuilder.CodeWriter tb2 = cb.CreateWriter(Context.LanguageService, cb.Origin, Context.Buffer, Context.Position, CodeBuilder.WriteMode.Definition, "");
			if (Context.LanguageService.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.NoNewLinesForBraces)
				tb2.NewLine();
			bld.WriteBody(tb2);
			foundBody = tb2.GetLines();
		}

		string[] body = tb.GetLines();

		// Trim those excessive blank lines
		var trimmedText = body.SkipWhile(it => it.Trim() == "").Reverse().SkipWhile(it => it.Trim() == "").Reverse().ToArray();

		// Clears the line's text before inserting the generated lines at the same line number.
		tv.ReplaceTextOnLine(m_lineNum, 0, lineText.Length, "", 0);
		LineInserter.InsertLines(Context.LanguageService, Context.FilePath, m_lineNum, trimmedText, 0);
		if (foundBody != null && oldBody != null)
			LineInserter.InsertLines(Context.LanguageService, oldBody, -1, foundBody, 0);

		// The edits are done directly on the view, so no command text is passed back.
		cmdOut = null;
		return true;
	}
}
