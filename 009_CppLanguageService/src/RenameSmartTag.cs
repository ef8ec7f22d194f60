/*
 * Tracks an identifier the user is retyping in the editor and offers to rename the symbol to the
 * new text. Each buffer change goes to TryGetAction. It decides whether the edit lies inside or at
 * the edge of the tracked span, adjusts the start and length, and rereads the typed name through
 * RefreshName. Choosing an action calls Apply, which checks the name, puts the old name back, and
 * hands over to ApplyRename. ApplyRename runs a ReferenceSearch and then either previews the edits
 * or applies them everywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio;
using ZalmeZa;

internal class RenameSmartTag : ISmartTagSession, ISmartTagProvider, IUniversalSmartTag, IDisposable
{
	/// <summary>
	/// Start and length of the tracked span; the span always lies on one line.
	/// </summary>
	private SourceCoordinates txtStart;
	private int length;
	private ITextBuffer txtBuffer;
	private TokenSpanIndex.ResolvedSpan span;
	/// <summary>
	/// Text currently in the span, cut at its first non-identifier character.
	/// </summary>
	private string newName;
	private SourceFileSession parent;

	private class RenameAction : IUniversalSmartTagAction
	{
		private RenameSmartTag owner;
		public readonly bool preview;

		public RenameAction(RenameSmartTag owner, bool preview)
		{
			this.owner = owner;
			this.preview = preview;
		}

		public IUniversalSmartTagAction[] NestedActions => null;

		public void Invoke()
		{
			try
			{
				// Errors are reported rather than thrown back into the editor's smart tag code.
				owner.Apply(preview);
			}
			catch (Exception ex)
			{
				CppLanguageService.CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		public bool Enabled => true;

		public string Text
		{
			get
			{
				if (preview)
					return string.Format("Rename '{0}' to '{1}' with preview", owner.span.Text, owner.newName);
				return string.Format("Rename '{0}' to '{1}'", owner.span.Text, owner.newName);
			}
		}

		public System.Drawing.Image Image
		{
			get
			{
				return VisualGDBLanguageServices.Resources.bulb16;
			}
		}
	}

	public RenameSmartTag(TokenSpanIndex.ResolvedSpan span, ITextBuffer txtBuffer, SourceFileSession parent, SourceCoordinates txtStart, int length)
	{
		this.txtStart = txtStart;
		this.length = length;
		this.span = span;
		this.txtBuffer = txtBuffer;
		this.parent = parent;
		IVsTextLines lines = txtBuffer.GetTextLines();
		if (lines == null)
			throw new Exception("Cannot retrieve IVsTextLines");
		// Reads the initial text of the span, so newName starts out as whatever the buffer holds
		// there.
		RefreshName(lines, 0);
	}

	public FlatSpan Span
	{
		get { return TextBufferUtilities.CreateFlatSpan(txtStart, length, txtBuffer); }
	}

	public DebugData.SymbolInfo Symbol
	{
		get { return span.Symbol; }
	}

	public bool IsUnchanged
	{
		// An empty name counts as unchanged.
		get { return newName == span.Text || string.IsNullOrEmpty(newName); }
	}

	/// <summary>
	/// Rereads the span's text on its line. The first loop scans the insertedLength characters that
	/// an insert at the span start added, and moves the start past any non-identifier. For example,
	/// inserting " x" before "foo" gives " xfoo", the start moves one right, and newName becomes
	/// "xfoo". The second loop cuts the name at its first non-identifier character. Returns false
	/// if the text can't be read.
	/// </summary>
	private bool RefreshName(IVsTextLines lines, int insertedLength)
	{
		if (lines == null)
			return false;
		if (Microsoft.VisualStudio.ErrorHandler.Failed(lines.GetLineText(txtStart.Line, txtStart.CharOffset, txtStart.Line, txtStart.CharOffset + length, out newName)) || newName == null)
			return false;

		for (int i = insertedLength - 1; i >= 0; i--)
		{
			if (!CharClassifier.IsIdentifierChar(newName[i]))
			{
				txtStart = new SourceCoordinates(txtStart.Line, txtStart.CharOffset + i + 1);
				length -= i + 1;
				newName = newName.Substring(i + 1);
			}
		}

		for (int i = 0; i < newName.Length; i++)
		{
			if (!CharClassifier.IsIdentifierChar(newName[i]))
			{
				newName = newName.Substring(0, i);
				break;
			}
		}
		return true;
	}

	public SmartTagAction TryGetAction(ITextBuffer txt, TextChange change, out SpanResult result, out bool changed)
	{
		SourceRange range = new SourceRange(txtStart, txtStart + new TextDelta() { Chars = length });
		TextBufferUtilities.SpanPosition position = TextBufferUtilities.ClassifySpanPosition(range, change);
		switch (position)
		{
			case TextBufferUtilities.SpanPosition.Within:
				// A pure insertion exactly at the span start; the inserted length lets RefreshName
				// strip any non-identifier prefix.
				if (change.OldEnd == range.Start && change.OldEnd == change.Start)
				{
					int insertedLength = change.NewEnd.CharOffset - change.Start.CharOffset;
					if (insertedLength >= 0)
						return ApplyEdit(txt, change, range, insertedLength, out result, out changed);
					// A negative width, where the insert ends at a lower column than it started,
					// stops tracking.
					changed = true;
					result = default(SpanResult);
					return SmartTagAction.Navigate;
				}
				// Any other change classified as Within only shifts the start; the length is kept.
				txtStart = TextBufferUtilities.MapCoordinates(txtStart, change);
				result = new SpanResult() { Span = TextBufferUtilities.CreateFlatSpan(txtStart, length, txtBuffer) };
				changed = false;
				return IsUnchanged ? SmartTagAction.Rename : SmartTagAction.Insert;
			case TextBufferUtilities.SpanPosition.After:
				// Typing right at the span's end extends the name; changes further after it leave
				// the tag alone.
				if (change.Start == range.End)
					return ApplyEdit(txt, change, range, 0, out result, out changed);
				result = default(SpanResult);
				changed = false;
				return SmartTagAction.None;
			case TextBufferUtilities.SpanPosition.Before:
				// ApplyEdit's range test decides whether this change still touches the span.
				return ApplyEdit(txt, change, range, 0, out result, out changed);
			default:
				result = default(SpanResult);
				changed = false;
				return SmartTagAction.Navigate;
		}
	}

	/// <summary>
	/// Accepts only single-line edits inside the span and grows the length by the column delta. For
	/// example, a span at column 10 with length 3 ("foo") and "d" typed at 13 gives delta 1 and
	/// length 4. The text from column 10 to 14 is then "food", all identifier characters, so the
	/// tag continues.
	/// </summary>
	private SmartTagAction ApplyEdit(ITextBuffer txt, TextChange change, SourceRange range, int insertedLength, out SpanResult result, out bool changed)
	{
		if (change.IsSingleLine() && change.Start >= range.Start && change.OldEnd <= range.End)
		{
			int delta = change.NewEnd.CharOffset - change.OldEnd.CharOffset;
			length += delta;
			result = new SpanResult() { Span = TextBufferUtilities.CreateFlatSpan(txtStart, length, txtBuffer) };
			changed = true;
			// A zero length means the whole name was deleted, so tracking ends.
			if (length == 0)
				return SmartTagAction.Navigate;
			if (change.NewEnd.Line != txtStart.Line)
				return SmartTagAction.Navigate;
			// Takes the text from the span start through the end of the edit; any non-identifier
			// character there ends tracking.
			var inserted = StringHelpers.SafeSubstring(txt.GetLine(change.Start.Line), txtStart.CharOffset, change.NewEnd.CharOffset - txtStart.CharOffset);
			if (inserted == null)
				return SmartTagAction.Navigate;
			foreach (char c in inserted)
				if (!CharClassifier.IsIdentifierChar(c))
					return SmartTagAction.Navigate;

			if (!RefreshName(txtBuffer.GetTextLines(), insertedLength))
				return SmartTagAction.Navigate;
			return IsUnchanged ? SmartTagAction.Rename : SmartTagAction.Insert;
		}

		result = default(SpanResult);
		changed = false;
		return SmartTagAction.Navigate;
	}

	public bool IsEphemeral => true;

	/// <summary>
	/// Preview first, then direct rename.
	/// </summary>
	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			yield return new RenameAction(this, true);
			yield return new RenameAction(this, false);
		}
	}

	public void Dispose()
	{
	}

	public string SymbolName => span.Text;

	internal void Apply(bool showPreview)
	{
		IVsTextLines lines = txtBuffer.GetTextLines();
		if (lines == null)
			throw new Exception("Cannot get IVsTextLines object");

		string text;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(lines.GetLineText(txtStart.Line, txtStart.CharOffset, txtStart.Line, txtStart.CharOffset + length, out text));
		if (text != newName)
			throw new Exception(string.Format("Entity name mismatch: '{0}' != '{1}'", text, newName));
		// A valid identifier is non-empty, does not start with a digit, and uses only identifier
		// characters.
		if (string.IsNullOrEmpty(text) || text[0] >= '0' && text[0] <= '9')
			throw new Exception(string.Format("'{0}' is not a valid C/C++ identifier", text));
		foreach (char c in text)
			if (!CharClassifier.IsIdentifierChar(c))
				throw new Exception(string.Format("'{0}' is not a valid C/C++ identifier", text));

		// Writes the original name, SymbolName, back over the typed text; the typed name goes on
		// to ApplyRename as the new name.
		TextBufferUtilities.ReplaceText(lines, txtStart, txtStart + new TextDelta() { Lines = 0, Chars = length }, SymbolName);
		ApplyRename(parent, txtBuffer, span, txtStart, text, showPreview, this);
	}

	internal static void ApplyRename(SourceFileSession session, ITextBuffer txtBuffer, TokenSpanIndex.ResolvedSpan span, SourceCoordinates location, string newName, bool showPreview, IUniversalSmartTag tag)
	{
		try
		{
			// If the buffer matches the file on disk, the engine's open-buffer copy is cleared.
			// Any failure here, such as an unreadable file, just skips this step.
			if (File.ReadAllText(session.FilePath) == txtBuffer.GetText())
				session.CodeEngine.ClearOpenBuffer(session, true);
		}
		catch
		{
		}

		session.CodeEngine.RefreshOpenBuffers();
		ReferenceSearch search;
		ReferenceSearch.SearchResult searchResult = default(ReferenceSearch.SearchResult);
		// Pass 0 searches narrowly. Pass 1, with searchAllFiles set, runs only if a local static
		// turns out to be used outside this file.
		for (int pass = 0; pass < 2; pass++)
		{
			bool isLocalStatic;
			search = ReferenceSearch.Create(session, span, location, pass != 0, out isLocalStatic);
			if (search == null)
				throw new Exception("Cannot initiate refactoring search operation");

			search.Start(true);
			// The first wait uses the timeout; if the search is unfinished, a status form is shown
			// for it, and a second wait of the same length decides. A search still unfinished then
			// is a failure if Error is set, otherwise a cancellation.
			searchResult = search.Wait(session.ServiceObject.Settings.Indexing.Search.GoToDefinitionTimeout);
			if (!searchResult.Completed)
				RefactorSearchStatusForm.ShowForOperation(search, span.Symbol.GetFullName());

			searchResult = search.Wait(session.ServiceObject.Settings.Indexing.Search.GoToDefinitionTimeout);
			if (!searchResult.Completed)
			{
				if (searchResult.Error != null)
					throw new TargetInvocationException("Search for references failed", searchResult.Error);
				throw new OperationCanceledException();
			}

			if (!isLocalStatic)
				break;
			if (searchResult.Result?.Groups == null)
				break;

			// References in more than one file, or in a single file other than this one, mean the
			// static is used elsewhere. The loop then repeats with the index-based collectors.
			bool foundElsewhere = false;
			foreach (var group in searchResult.Result.Groups)
			{
				if (group.ReferencesByFile.Count != 0)
				{
					if (group.ReferencesByFile.Count != 1)
					{
						foundElsewhere = true;
						break;
					}
					foreach (string fn in group.ReferencesByFile.Keys)
					{
						if (!DirectoryMatcher.IsSameFile(fn, session.FilePath))
						{
							foundElsewhere = true;
							break;
						}
					}
					if (foundElsewhere)
						break;
				}
			}

			if (!foundElsewhere)
				break;

			session.SmartTagsLog.Info2("Found references for static " + span.Symbol.GetFullName() + " outside " + session.FilePath + ". Will look for references in all source files.");
		}

		ReferenceSet references = searchResult.Result;
		if (references == null)
			throw new Exception("Refactor search failed");
		// Finding no groups or no files is an error.
		if (references.Groups.Count == 0 || references.ReferencesByFile.Count == 0)
			throw new Exception("No references to " + span.Symbol.GetFullName() + " found.");

		// A preview is forced when any mismatches were computed, even if none was requested.
		if (showPreview || references.MismatchCount > 0)
		{
			IVsPreviewChangesService previewService = session.CodeEngine.GetService<SVsPreviewChangesService, IVsPreviewChangesService>();
			previewService.PreviewChanges(new RenamePreviewEngine(references, span.Symbol.GetFullName(), span.Text, newName, session, location));
			// The tag is removed only if the changes were applied from the preview.
			if (references.Applied)
			{
				session.SmartTags.RemoveDynamicTag(tag);
				return;
			}
		}
		else
		{
			try
			{
				// The counter is raised around the edit and lowered in finally, so it is restored
				// even if ApplyRename throws.
				Interlocked.Increment(ref session.ServiceObject.SuppressChangeDrivenTags);
				references.ApplyRename(session.CodeEngine, newName);
				session.SmartTags.RemoveDynamicTag(tag);
			}
			finally
			{
				Interlocked.Decrement(ref session.ServiceObject.SuppressChangeDrivenTags);
			}
		}
	}

	public event EventHandler Changed;
}
