/*
 * Provides a smart tag on a C++ `auto` keyword whose single action replaces `auto` with the
 * deduced type. CreateAutoTypeTag tokenizes the caret's line and anchors the tag at the last
 * `auto` at or before the caret. The tag's length runs to the next `auto` on that line, or is
 * int.MaxValue, meaning to end of line. ComputeEdit keeps mStart and mLength in step with buffer
 * edits and expires the tag when an edit touches the keyword itself. ConvertAutoAction.Invoke asks
 * the file session for the type and the variable location, checks the buffer still holds `auto`,
 * then rewrites the text from the keyword up to the variable name.
 */
using ZalmeZa;
using GalleRio;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class AutoTypeSmartTag : ActiveSmartTag, ISmartTagHost, IUniversalSmartTag, IDisposable
{
	private const string AutoToken = "auto";

	private SourceCoordinates mStart;
	private IVsTextView mTextView;
	private Microsoft.VisualStudio.Package.Source mContents;
	/// <summary>
	/// Length of the tag's range on mStart.Line; int.MaxValue makes ContainsPosition skip the upper
	/// bound, so the range reaches the end of the line.
	/// </summary>
	private int mLength;
	private SourceFileSession mSourceFile;

	public AutoTypeSmartTag(SourceFileSession sourceFile, SourceCoordinates start, IVsTextView textView, Microsoft.VisualStudio.Package.Source contents, int length)
	{
		mStart = start;
		mSourceFile = sourceFile;
		mTextView = textView;
		mContents = contents;
		mLength = length;
	}

	public bool ContainsPosition(SourceCoordinates coordinates)
	{
		if (coordinates.Line != mStart.Line)
			return false;
		// For example, with CharOffset 4 and mLength 10, offsets 4 to 13 match and 14 does not.
		if (coordinates.CharOffset < mStart.CharOffset || (mLength != int.MaxValue && coordinates.CharOffset >= mStart.CharOffset + mLength))
			return false;
		return true;
	}

	public ChangeStatus ComputeEdit(Microsoft.VisualStudio.Package.Source contents, ISourceText change, out SpanUpdate changedSpan)
	{
		// Only the four characters of the keyword decide the relation, so an edit elsewhere in the
		// longer range counts as Before or After, not as an overlap.
		var oldLocation = new SourceSpan(mStart, mStart + new CoordinateOffset { Columns = AutoToken.Length });
		switch(TextBufferHelpers.CompareSpan(oldLocation, change))
		{
			case TextBufferHelpers.SpanRelation.Before:
				mStart = TextBufferHelpers.MapPosition(mStart, change);
				changedSpan = new SpanUpdate { Span = TextBufferHelpers.ToFlatSpan(mStart, mLength, contents) };
				return ChangeStatus.Updated;
			case TextBufferHelpers.SpanRelation.After:
				// An edit after the keyword on the same line can add or remove a later `auto`, so
				// the line is re-tokenized from its stored lexer state to recompute where the
				// range stops.
				if (change.OldStart.Line == mStart.Line)
				{
					var curLine = mContents.GetLine(mStart.Line);
					if (curLine != null)
					{
						var st = SyntaxTokenSource.GetTokenKind(mContents.GetLineState(mStart.Line));
						var tokens = new Tokenizer(null, false).SplitToTokens(curLine, ref st, true);
						int nextAutoPos = -1;
						if (tokens != null)
							foreach (var t in tokens)
								if (t.Offset > mStart.CharOffset && t.Kind == Tokenizer.TokenKind.SimpleName && t.Length() == AutoToken.Length && curLine.Substring(t.Offset, t.Length()) == AutoToken)
								{
									nextAutoPos = t.Offset;
									break;
								}
						// For example, with the tag at offset 4 and the next `auto` at 20, nextLen
						// is 16; with no later `auto` it is int.MaxValue.
						int nextLen = nextAutoPos != -1 ? (nextAutoPos - mStart.CharOffset) : int.MaxValue;
						if (nextLen != mLength)
						{
							mLength = nextLen;
							changedSpan = new SpanUpdate { Span = TextBufferHelpers.ToFlatSpan(mStart, mLength, contents) };
							return ChangeStatus.Updated;
						}
					}
				}

				changedSpan = default(SpanUpdate);
				return ChangeStatus.Unchanged;
			// Overlapping edits change the keyword itself, so the tag can no longer be trusted to
			// point at `auto`.
			default:
				changedSpan = default(SpanUpdate);
				return ChangeStatus.PermanentlyExpired;
		}
	}

	/// <summary>
	/// Returns null when no `auto` token starts at or before the caret column; a token starting
	/// exactly at the caret counts as current, not next.
	/// </summary>
	public static ActiveSmartTag CreateAutoTypeTag(SourceFileSession sourceFile, IVsTextView textView, Microsoft.VisualStudio.Package.Source contents, SourceCoordinates start, out FlatSpan span, string currentLine)
	{
		span = default(FlatSpan);
		var st = SyntaxTokenSource.GetTokenKind(contents.GetLineState(start.Line));
		var tokens = new Tokenizer(null, false).SplitToTokens(currentLine, ref st, true);
		int nextAuto = -1, curAutoOffset = -1;
		if (tokens != null)
			foreach (var t in tokens)
				if (t.Kind == Tokenizer.TokenKind.SimpleName && t.Length() == AutoToken.Length && currentLine.Substring(t.Offset, t.Length()) == AutoToken)
				{
					if(t.Offset > start.CharOffset)
					{
						nextAuto = t.Offset;
						break;
					}
					else
						curAutoOffset = t.Offset;
				}
		if (curAutoOffset == -1)
			return null;

		int autoLen = int.MaxValue;
		// For example, with the caret at 12 and `auto` tokens at 0 and 25, curAutoOffset is 0,
		// nextAuto is 25 and autoLen is 25.
		if (nextAuto != -1)
			autoLen = nextAuto - curAutoOffset;

		var pos = new SourceCoordinates(start.Line, curAutoOffset);
		// The span reported to the caller always runs to the end of the line, while the tag's own
		// length still stops at the next `auto`.
		span = TextBufferHelpers.ToFlatSpan(pos, int.MaxValue, contents);
		return new AutoTypeSmartTag(sourceFile, pos, textView, contents, autoLen);
	}

	public bool IsEphemeral => false;

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			yield return new ConvertAutoAction(this);
		}
	}

	public void Dispose()
	{
	}

	class ConvertAutoAction : IUniversalSmartTagAction
	{
		AutoTypeSmartTag owner;
		public ConvertAutoAction(AutoTypeSmartTag owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Every failure is raised as an exception and ends in the catch below, so the action never
		/// throws to its caller.
		/// </summary>
		public void Invoke()
		{
			try
			{
				var wt = owner.mSourceFile.ExpandAutoDeclaration(owner.mStart.Line, owner.mStart.CharOffset, owner.mContents);
				if (string.IsNullOrEmpty(wt.RenameResult.TypeText))
					throw new Exception("Cannot determine the 'auto' type. Check source code for errors.");
				var lines = owner.mContents.GetTextLines();
				if (lines == null)
					throw new Exception("Cannot get text buffer");
				// Confirms the buffer still holds `auto` at the tracked position before anything
				// is rewritten.
				lines.GetLineText(owner.mStart.Line, owner.mStart.CharOffset, owner.mStart.Line, owner.mStart.CharOffset + AutoToken.Length, out var auto);
				if (auto != AutoToken)
					throw new Exception("Source file contents mismatch. Expected: '" + AutoToken + "', got: '" + auto + "'");

				lines.GetLineText(owner.mStart.Line, owner.mStart.CharOffset + AutoToken.Length, wt.Location.Line, wt.Location.CharOffset, out var oldMiddle);
				bool needsRefSuffix = false;
				if (oldMiddle != null)
				{
					// needsRefSuffix ends up reflecting the last character that is not a space or
					// newline, so " & " sets it and "& *" clears it; any letter or digit aborts.
					for (int i = 0; i < oldMiddle.Length; i++)
					{
						if (oldMiddle[i] != ' ' && oldMiddle[i] != '\n')
							needsRefSuffix = oldMiddle[i] == '&';
						if (Tokenizer.IsAlphaNumeric(oldMiddle[i]))
							throw new Exception("Unexpected '" + oldMiddle + "' between 'auto' and variable name");
					}
				}

				var t = wt.RenameResult.TypeText;
				// For example, "std::vector<int>" ends in '>' and becomes "std::vector<int> ",
				// while "int*" gets no space.
				char last = t[t.Length - 1];
				if (Tokenizer.IsAlphaNumeric(last) || last == '>' || last == ')' || last == ']') //Add space if the type ends with a letter digit, or with a parenthesys/bracket/angle bracket
					t += " ";
				// Keeps a reference declarator that the replaced middle text held, so "int "
				// becomes "int &".
				if (needsRefSuffix && !t.TrimEnd().EndsWith("&"))
					t += "&";
				IntPtr toInsertBSTRPtr = Marshal.StringToBSTR(t);
				try
				{
					TextSpan[] updateResult = new TextSpan[1];
					// Replaces from the keyword through wt.Location, so the middle text checked
					// above is overwritten by t.
					ErrorHandler.ThrowOnFailure(lines.ReplaceLines(owner.mStart.Line, owner.mStart.CharOffset, wt.Location.Line, wt.Location.CharOffset, toInsertBSTRPtr, t.Length, updateResult));
				}
				finally
				{
					Marshal.FreeBSTR(toInsertBSTRPtr);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged to the smart tag log and reported without being rethrown.
				owner.mSourceFile.SmartTagsLog.LogException(ex, null);
				CppLanguageEngine.ReportException(ex, false);
			}
		}

		public bool Enabled => true;

		public string Text => "Convert 'auto' to explicit type specification";

		public System.Drawing.Image Image => CppLanguageService.Properties.Resources.bulb16;
	}
}
