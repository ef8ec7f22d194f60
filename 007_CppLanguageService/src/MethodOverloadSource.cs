/*
 * Offers a class's method group as completion items and, on commit, replaces the anchor line with
 * an override declaration of the chosen method. The constructor sorts members by name, and all
 * item queries index into that sorted array. If a companion file distinct from the current file
 * exists, the declaration ends with ';' and a ClassName-qualified definition goes into the
 * companion file; otherwise the body follows the declaration inline. DefinitionWriter emits a body
 * that either calls the base class method or stays empty, depending on the member's flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;

internal class MethodOverloadSource : CompletionSourceBase
{
	private readonly MethodGroup.Member[] _Methods;
	private readonly string _ClassName;

	public MethodOverloadSource(SourceFileSession session, int line, int column, MethodGroup group) : base(session, line, column)
	{
		List<MethodGroup.Member> methods = group.Methods.ToList();
		// Every index passed to the item methods refers to this name-sorted order.
		methods.Sort((x, y) => x.Name.CompareTo(y.Name));
		_ClassName = group.ClassName;
		_Methods = methods.ToArray();
	}

	public override int ItemCount => _Methods.Length;

	public override int InitialSelection => 0;

	public override bool CanCommit => true;

	protected override bool IsFilterable => false;

	public override string ResolveItemText(int index, bool selected, out string description, out string tooltip, out EventHandler onClick)
	{
		description = null;
		tooltip = null;
		onClick = null;
		// The list shows each member's full declaration text, with no description, tooltip or
		// click handler.
		return _Methods[index].Declaration;
	}

	public override string GetItemSortText(int index)
	{
		// Sort text is the name plus parameter names, for example "Draw(x,y)".
		return _Methods[index].Name + "(" + string.Join(",", _Methods[index].Parameters.Select(p => p.Name).ToArray()) + ")";
	}

	public override int GetItemWeight(int index)
	{
		return 72;
	}

	public override string GetItemText(int index)
	{
		return _Methods[index].Name;
	}

	public override bool IsItemExcluded(int index)
	{
		return false;
	}

	public override bool IsItemInherited(int index)
	{
		return true;
	}

	protected override int GetItemBitIndex(int index)
	{
		return 0;
	}

	public override bool TryGetCommitText(IVsTextView view, string text, int index, int length, char commitChar, out string commitText)
	{
		MethodGroup.Member method = _Methods[index];
		// The signature is rebuilt by parsing the declaration string at coordinates (0, 0).
		ParsedSignature signature = ParsedSignature.ParseSignature(method.Declaration, new ZalmeZa.SourceCoordinates(0, 0), method.Name, false, false);

		string lineText;
		// Reads the whole anchor line, from column 0 of Anchor to column 0 of the next line; a
		// null result becomes an empty string.
		view.GetTextStream(Anchor, 0, Anchor + 1, 0, out lineText);
		lineText = lineText?.TrimEnd('\r', '\n')?.TrimEnd() ?? "";
		// The declaration reuses the anchor line's leading whitespace as its indent.
		string indent = IndentationHelper.LeadingWhitespace(lineText);

		ParsedSignature.LineBuilder declaration = signature.Render(Context.Host, signature.IsMultiline, Context.IndentSize, Context.UseTabs, ParsedSignature.EmitMode.Full, indent);
		declaration.AppendToken(" ", "override");

		string companionFile = Context.GetCompanionFile(true);
		// A companion file equal to the current file counts as none, so the definition is written
		// inline.
		if (companionFile == Context.FilePath)
			companionFile = null;

		DefinitionWriter writer = new DefinitionWriter(method);
		string[] definitionLines = null;

		if (companionFile == null)
		{
			// A line break goes before the opening brace unless function new-line formatting is
			// Never.
			if (Context.Host.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Never)
				declaration.NewLine();
			writer.WriteDefinition(declaration);
		}
		else
		{
			// Out-of-line case: the declaration ends with ';', then names are prefixed with
			// ClassName:: and the definition is rendered without indent.
			declaration.AppendToken("", ";");
			signature.PrependToNames(_ClassName + "::");
			ParsedSignature.LineBuilder definition = signature.Render(Context.Host, signature.IsMultiline, Context.IndentSize, Context.UseTabs, ParsedSignature.EmitMode.Inline, "");
			if (Context.Host.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Never)
				definition.NewLine();
			writer.WriteDefinition(definition);
			definitionLines = definition.Finish();
		}

		// Blank lines are trimmed from both ends: skip leading ones, reverse, skip again, reverse
		// back.
		string[] declarationLines = declaration.Finish()
			.SkipWhile(l => l.Trim() == "")
			.Reverse()
			.SkipWhile(l => l.Trim() == "")
			.Reverse()
			.ToArray();

		// The anchor line's text is erased before the declaration lines are inserted at Anchor;
		// the definition goes to the companion file at position -1.
		view.ReplaceTextOnLine(Anchor, 0, lineText.Length, "", 0);
		TextBufferHelpers.InsertLinesIntoFile(Context.Host, Context.FilePath, Anchor, declarationLines, 0);
		if (definitionLines != null && companionFile != null)
			TextBufferHelpers.InsertLinesIntoFile(Context.Host, companionFile, -1, definitionLines, 0);

		// All edits were made directly on the buffers above, so no commit text is returned.
		commitText = null;
		return true;
	}

	private class DefinitionWriter
	{
		public MethodGroup.Member Method;

		public DefinitionWriter(MethodGroup.Member method)
		{
			Method = method;
		}

		public void WriteDefinition(ParsedSignature.LineBuilder builder)
		{
			builder.AppendToken(" ", "{");
			// With flag bit 1 set the body is just braces; otherwise it calls the base class
			// method, prefixed with "return" unless bit 2 is set.
			if (((int)Method.Flags & 1) != 1)
			{
				builder.IncreaseIndent();
				builder.NewLine();
				if (((int)Method.Flags & 2) != 2)
				{
					builder.AppendToken(null, "return");
					builder.AppendToken(" ", Method.BaseClass);
				}
				else
					builder.AppendToken(null, Method.BaseClass);

				builder.AppendToken(null, "::");
				builder.AppendToken(null, Method.Name);
				builder.AppendToken(null, "(");
				for (int i = 0; i < Method.Parameters.Length; i++)
				{
					string name = Method.Parameters[i].Name;
					// Unnamed parameters are named by position, so an unnamed second parameter
					// becomes "arg2".
					if (string.IsNullOrEmpty(name))
						name = "arg" + (i + 1);

					// Every argument after the first is preceded by ", ", giving "a, b".
					if (i != 0)
					{
						builder.AppendToken(null, ",");
						builder.AppendToken(" ", name);
					}
					else
						builder.AppendToken(null, name);
				}
				builder.AppendToken(null, ")");
				builder.AppendToken(null, ";");
				builder.DecreaseIndent();
			}
			builder.NewLine();
			builder.AppendToken(null, "}");
			builder.NewLine();
		}
	}
}
