/*
 * Tracks an identifier the user is editing in place and offers to rename the symbol it names
 * across the code. The tag keeps a start coordinate and length; ApplyChange moves, grows, shrinks
 * or drops them as each edit arrives, re-reading the text into currentEntityName and trimming
 * characters that cannot belong to an identifier. When an action is invoked, ApplyRename checks
 * the typed name, puts the original name back in the buffer and passes the typed name to
 * PerformRename. PerformRename runs a ReferenceSearchBase search, showing progress if it is slow,
 * then either opens the preview-changes service or applies the rename directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;

class RenameSmartTag : ChangeDrivenSmartTag, ISmartTagHost, IUniversalSmartTag, IDisposable
{
	/// <summary>
	/// Throws if the buffer has no text lines; otherwise reads the span once with no padding to set
	/// currentEntityName.
	/// </summary>
	public RenameSmartTag(CodeSpanResolver.SpanEntry entry, Microsoft.VisualStudio.Package.Source buffer, SourceFileSession site, SourceCoordinates coordinates, int cch)
	{
		Coordinates = coordinates; Cch = cch;
		Entry = entry;
		Buffer = buffer;
		Site = site;
		IVsTextLines textLines = buffer.GetTextLines();
		if (textLines == null)
			throw new Exception("Cannot retrieve IVsTextLines");
		UpdateText(textLines, 0);
	}

	public FlatSpan Span { get { return TextBufferHelpers.ToFlatSpan(Coordinates, Cch, Buffer); } }

	public CallGraph.IdentifierName Symbol { get { return Entry.Resolved; } }
	/// <summary>
	/// An emptied name also counts as unchanged, so clearing the identifier does not report a
	/// modification.
	/// </summary>
	public bool IsUnchanged { get { return currentEntityName == Entry.Text || string.IsNullOrEmpty(currentEntityName); } }

	// 'true' if the tag is now valid
	bool UpdateText(IVsTextLines textLines, int pad)
	{
		// Returns false when the text cannot be read; callers then destroy the tag.
		if (textLines == null)
			return false;
		if (ErrorHandler.Failed(textLines.GetLineText(Coordinates.Line, Coordinates.CharOffset, Coordinates.Line, Coordinates.CharOffset + Cch, out currentEntityName)) || (currentEntityName == null))
			return false;
		// pad counts characters just inserted in front of the identifier; scanning them backwards,
		// the last non-identifier character moves the start just past it. Example: typing "x "
		// before "foo" at column 10 gives span 10..15 reading "x foo"; at i=1 the space moves the
		// start to 12, Cch to 3 and the name to "foo". Typing only "x" keeps "xfoo".
		for (int i = pad - 1; i >= 0; i--)
			if (!Tokenizer.IsIdentifierChar(currentEntityName[i]))
			{
				int nNewChar = Coordinates.CharOffset + i + 1;
				Coordinates = new SourceCoordinates(Coordinates.Line, nNewChar);
				Cch -= i + 1;
				currentEntityName = currentEntityName.Substring(i + 1);
				break;
			}
		// The stored name stops at its first non-identifier character.
		for (int i = 0; i < currentEntityName.Length; i++)
			if (!Tokenizer.IsIdentifierChar(currentEntityName[i]))
			{
				currentEntityName = currentEntityName.Substring(0, i);
				break;
			}
		return true;
	}

	/// <summary>
	/// Reports how an edit affects the tag and where its span now lies; wholeBuffer covers only the
	/// tracked identifier.
	/// </summary>
	public ChangeStatus ApplyChange(ISourceText nci, out SpanUpdate nspan, out bool bSpanChanged)
	{
		var wholeBuffer = new SourceSpan(Coordinates, Coordinates + new CoordinateOffset() { CharDelta = Cch });
		int pad = 0;

		switch (TextBufferHelpers.CompareSpan(wholeBuffer, nci))
		{
			case TextBufferHelpers.SpanRelation.Before:
				// An insertion exactly at the start is treated as growth of the identifier, with
				// pad set to the inserted width; a negative width, as when the insertion ends at
				// an earlier column on a later line, drops the tag.
				if (nci.OldEnd == wholeBuffer.Start && nci.OldEnd == nci.Start) //text inserted directly before the identifier
				{
					pad = nci.NewEnd.CharOffset - nci.Start.CharOffset;
					if (pad >= 0)
						goto case TextBufferHelpers.SpanRelation.Overlapping;
					bSpanChanged = true;
					nspan = default(SpanUpdate);
					return ChangeStatus.Destroy;
				}
				// Edits wholly before the span only shift its start; length and name stay the
				// same.
				Coordinates = TextBufferHelpers.MapPosition(Coordinates, nci);
				nspan = new SpanUpdate() { Span = TextBufferHelpers.ToFlatSpan(Coordinates, Cch, Buffer) };
				bSpanChanged = false;
				if (IsUnchanged)
					return ChangeStatus.Unmodified;
				return ChangeStatus.Modified;
			case TextBufferHelpers.SpanRelation.After:
				// Text typed right after the end extends the identifier with pad 0; edits further
				// on leave the tag dormant.
				if (nci.Start == wholeBuffer.End) //text inserted directly after the identifier
					goto case TextBufferHelpers.SpanRelation.Overlapping;
				nspan = default(SpanUpdate);
				bSpanChanged = false;
				return ChangeStatus.Dormant;
			case TextBufferHelpers.SpanRelation.Overlapping:
				// Only single-line edits inside the span are absorbed. Example: replacing one "o"
				// of "foo" with "ab" gives delta 1 and Cch 4. Multi-line or straddling edits drop
				// the tag.
				if (nci.IsSingleLine() && nci.Start >= wholeBuffer.Start && nci.OldEnd <= wholeBuffer.End)
				{
					int delta = nci.NewEnd.CharOffset - nci.OldEnd.CharOffset;
					Cch += delta;
					nspan = new SpanUpdate() { Span = TextBufferHelpers.ToFlatSpan(Coordinates, Cch, Buffer) };
					bSpanChanged = true;
					// Deleting the whole identifier leaves length zero, which removes the tag.
					if (Cch == 0)
						return ChangeStatus.Destroy; //will destroy the smart tag
					if (!UpdateText(Buffer.GetTextLines(), pad))
						return ChangeStatus.Destroy;
					if (IsUnchanged)
						return ChangeStatus.Unmodified;
					return ChangeStatus.Modified;
				}
				nspan = default(SpanUpdate);
				bSpanChanged = false;
				return ChangeStatus.Destroy;
			default:
				nspan = default(SpanUpdate);
				bSpanChanged = false;
				return ChangeStatus.Destroy;
		}
	}

	SourceCoordinates Coordinates;
	int Cch;
	Microsoft.VisualStudio.Package.Source Buffer;
	CodeSpanResolver.SpanEntry Entry;
	private SourceFileSession Site;
	string currentEntityName;

	public bool IsEphemeral { get { return true; } }
	/// <summary>
	/// The preview action is listed before the direct one.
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

	public string OriginalName { get { return Entry.Text; } }

	public event EventHandler Changed;

	/// <summary>
	/// Rereads the span and refuses to continue if it no longer matches currentEntityName, is
	/// empty, starts with a digit or holds a non-identifier character.
	/// </summary>
	internal void ApplyRename(bool preview)
	{
		IVsTextLines textLines = Buffer.GetTextLines();
		if (textLines == null)
			throw new Exception("Cannot get IVsTextLines object");
		string text;
		ErrorHandler.ThrowOnFailure(textLines.GetLineText(Coordinates.Line, Coordinates.CharOffset, Coordinates.Line, Coordinates.CharOffset + Cch, out text));
		if (text != currentEntityName)
			throw new Exception(string.Format("Entity name mismatch: '{0}' != '{1}'", text, currentEntityName));
		if (string.IsNullOrEmpty(text) || (text[0] >= '0' && text[0] <= '9'))
			throw new Exception(string.Format("'{0}' is not a valid C/C++ identifier", text));
		foreach (var ch in text) if (!Tokenizer.IsIdentifierChar(ch)) throw new Exception(string.Format("'{0}' is not a valid C/C++ identifier", text));
		// The buffer is set back to the original name before searching; the typed name is passed
		// on as strOld.
		TextBufferHelpers.ReplaceText(textLines, Coordinates, Coordinates + new CoordinateOffset() { LineDelta = 0, CharDelta = Cch }, OriginalName);
		PerformRename(Site, Buffer, Entry, Coordinates, text, preview, this);
	}

	/// <summary>
	/// Runs the reference search and then previews or applies the rename; failures surface as
	/// exceptions for the caller to report.
	/// </summary>
	internal static void PerformRename(SourceFileSession site, Microsoft.VisualStudio.Package.Source buffer, CodeSpanResolver.SpanEntry entry, SourceCoordinates srcpos, string strOld, bool preview, IUniversalSmartTag tagForRemoval)
	{
		try
		{
			// When the buffer matches the file on disk, the backend is told the translation unit
			// closed; any failure here, such as an unreadable file, is ignored.
			if (System.IO.File.ReadAllText(site.FilePath) == buffer.GetText())
				site.ParserBackend.OnTranslationUnitClosed(site);
		}
		catch { }
		site.ParserBackend.FlushOpenDocuments();
		ReferenceSearchBase.SearchOutcome res = default(ReferenceSearchBase.SearchOutcome);
		// Pass 0 searches as Create decides; pass 1 runs only after a file-local static search
		// (bAlone) whose references reach another file or more than one file, and then searches
		// all files.
		for (int pass = 0; pass < 2; pass++)
		{
			bool bAlone;
			var reference = ReferenceSearchBase.Create(site, entry, srcpos, pass != 0, out bAlone);
			if (reference == null)
				throw new Exception("Cannot initiate refactoring search operation");
			reference.Start(true);
			// Waits up to the configured timeout, shows progress if still unfinished, then waits
			// up to the same timeout again; a result still unfinished becomes a failure or a
			// cancellation.
			res = reference.WaitForResult(site.Host.Settings.Indexing.Search.GoToDefinitionTimeout);
			if (!res.Succeeded)
				SearchReporter.ShowProgress(reference, entry.Resolved.GetName());
			res = reference.WaitForResult(site.Host.Settings.Indexing.Search.GoToDefinitionTimeout);
			if (!res.Succeeded)
			{
				if (res.Error != null)
					throw new TargetInvocationException("Search for references failed", res.Error);
				else throw new OperationCanceledException();
			}
			if (!bAlone) break;
			if (res.Results?.Changes == null) break;
			bool bContinue = false;
			foreach (RenameSession.RenameChange container in res.Results.Changes)
			{
				// Containers with no files are skipped; a single file other than the current one,
				// or more than one file, triggers the all-files pass.
				if (container.ReferencesByFile.Count == 0) continue;
				if (container.ReferencesByFile.Count != 1) { bContinue = true; break; }
				foreach (string refs in container.ReferencesByFile.Keys)
					if (!GraphModel.PathsEqual(refs, site.FilePath))
					{ bContinue = true; break; }
				if (bContinue) break;
			}
			if (!bContinue) break;
			site.SmartTagsLog.LogInfo("Found references for static " + entry.Resolved.GetName() + " outside " + site.FilePath + ". Will look for references in all source files.");
		}
		RenameSession sr = res.Results;
		if (sr == null) throw new Exception("Refactor search failed");
		if ((sr.Changes.Count == 0) || (sr.ReferencesByFile.Count == 0))
			throw new Exception("No references to " + entry.Resolved.GetName() + " found.");
		// Any mismatch forces a preview even for the direct action; the tag is removed only if the
		// preview was completed.
		if (preview || (sr.MismatchCount > 0))
		{
			site.ParserBackend.GetService<SVsPreviewChangesService, IVsPreviewChangesService>().PreviewChanges(new RenamePreview(sr, entry.Resolved.GetName(), entry.Resolved, strOld, site, srcpos));
			if (sr.Completed)
				site.SmartTagManager.RemoveDynamicTag(tagForRemoval);
		}
		else try
			{
				// reparseCount is raised for the duration of the direct rename and lowered in
				// finally, even when ApplyRename throws.
				System.Threading.Interlocked.Increment(ref site.Host.reparseCount);
				sr.ApplyRename(site.ParserBackend, strOld);
				site.SmartTagManager.RemoveDynamicTag(tagForRemoval);
			}
			finally
			{
				System.Threading.Interlocked.Decrement(ref site.Host.reparseCount);
			}
	}

	/// <summary>
	/// Menu entry for one of the two rename modes; exceptions from the rename are reported instead
	/// of propagating.
	/// </summary>
	class RenameAction : IUniversalSmartTagAction
	{
		private RenameSmartTag parent;
		public readonly bool WithPreview;
		public RenameAction(RenameSmartTag parent, bool preview) { this.parent = parent; this.WithPreview = preview; }
		public void Invoke() { try { parent.ApplyRename(WithPreview); } catch (Exception x) { CppLanguageEngine.ReportException(x, true); } }
		public bool Enabled { get { return true; } }
		/// <summary>
		/// The caption shows the original name and the currently typed one.
		/// </summary>
		public string Text { get { return WithPreview ? string.Format("Rename '{0}' to '{1}' with preview", parent.Entry.Text, parent.currentEntityName) : string.Format("Rename '{0}' to '{1}'", parent.Entry.Text, parent.currentEntityName); } }
		public System.Drawing.Image Image { get { return CppLanguageService.Properties.Resources.bulb16; } }
	}
}
