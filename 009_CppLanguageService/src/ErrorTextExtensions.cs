/*
 * Builds colored text blocks for showing a parse result. GetHighlightBrush picks one of four
 * brushes from the static flag and whether the token's kind is Property. BuildErrorBlocks adds an
 * optional location prefix, then either appends a fixed hint or hands the line to HighlightSpan.
 * HighlightSpan splits a trimmed source line into the text before, inside and after a highlighted
 * range.
 */
using System;

public static class ErrorTextExtensions
{
	public static GalleRio.IntelliSense.HighlightBrushType GetHighlightBrush(this TokenFlags flags)
	{
		// Definitions are checked by their ReferenceKind and usages by their ModifierKind; either
		// way flag is true only for Property.
		bool flag = CodeQueries.IsDefinition(flags) ? (CodeQueries.GetDefinitionKind(flags) == ReferenceKind.Property) : (CodeQueries.GetUsageKind(flags) == ModifierKind.Property);
		// Non-static tokens get Normal or Write and static ones get Macro or MacroWrite, taking
		// the second of each pair when flag is true.
		if (!flags.HasFlag(TokenFlags.Static))
		{
			if (!flag)
			{
				return GalleRio.IntelliSense.HighlightBrushType.Normal;
			}
			return GalleRio.IntelliSense.HighlightBrushType.Write;
		}
		if (!flag)
		{
			return GalleRio.IntelliSense.HighlightBrushType.Macro;
		}
		return GalleRio.IntelliSense.HighlightBrushType.MacroWrite;
	}

	public static GalleRio.IntelliSense.ColoredTextBlockCollection BuildErrorBlocks(this CppLanguageService.ParseResult span, ListMode target_lang, string dont_parse_just_to_hint = null)
	{
		// This stays the default block when no location is shown, and it is still placed first in
		// every returned collection.
		GalleRio.IntelliSense.ColoredTextBlock prefix = default(GalleRio.IntelliSense.ColoredTextBlock);
		string text = span.b.d;
		if (text != null && target_lang != ListMode.None && !string.IsNullOrEmpty(text))
		{
			prefix = new GalleRio.IntelliSense.ColoredTextBlock(((target_lang == ListMode.FullPath) ? text : PathUtilities.GetFileName(text)) + $"({span.f().Line + 1}, {span.f().CharOffset + 1}): ");
		}
		if (dont_parse_just_to_hint != null)
		{
			return new GalleRio.IntelliSense.ColoredTextBlockCollection(new GalleRio.IntelliSense.ColoredTextBlock[2]
			{
				prefix,
				new GalleRio.IntelliSense.ColoredTextBlock(dont_parse_just_to_hint)
			});
		}
		return ErrorTextExtensions.HighlightSpan(span.c(), prefix, ErrorTextExtensions.GetHighlightBrush(span.b.b));
	}

	public static GalleRio.IntelliSense.ColoredTextBlockCollection HighlightSpan(this IncludeLocation doc, GalleRio.IntelliSense.ColoredTextBlock prefix, GalleRio.IntelliSense.HighlightBrushType highlight_type)
	{
		if (string.IsNullOrEmpty(doc.LineText))
		{
			return new GalleRio.IntelliSense.ColoredTextBlockCollection(new GalleRio.IntelliSense.ColoredTextBlock[1] { prefix });
		}
		if (doc.Column < 0 || doc.Column >= doc.LineText.Length || doc.Column + doc.Length > doc.LineText.Length)
		{
			doc.Column = 0;
			doc.Length = 0;
		}
		try
		{
			string text = doc.LineText.Trim();
			// Trimming shifts the column left by the count of leading whitespace. For "  foo(bar)"
			// with Column 6 and Length 3, num is 4 and the blocks are "foo(", "bar" and ")".
			int num = doc.Column - (doc.LineText.Length - doc.LineText.TrimStart().Length);
			return new GalleRio.IntelliSense.ColoredTextBlockCollection(new GalleRio.IntelliSense.ColoredTextBlock[4]
			{
				prefix,
				new GalleRio.IntelliSense.ColoredTextBlock(text.Substring(0, num)),
				new GalleRio.IntelliSense.ColoredTextBlock(text.Substring(num, doc.Length), highlight_type),
				new GalleRio.IntelliSense.ColoredTextBlock(text.Substring(num + doc.Length))
			});
		}
		catch
		{
			// A column inside the leading whitespace gives a negative num, and a range reaching
			// into trailing whitespace runs past the trimmed text. In either case Substring
			// throws, and the line comes back as one plain block after the prefix text.
			return new GalleRio.IntelliSense.ColoredTextBlockCollection(prefix.Text + ": " + doc.LineText);
		}
	}
}
