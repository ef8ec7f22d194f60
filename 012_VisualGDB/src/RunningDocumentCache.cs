using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio;
using Microsoft.Build.Evaluation;
using MeldeTia.Tools;
using ZalmeZa;
using VisualGDB.VSPackage;

internal class RunningDocumentCache : IVsRunningDocTableEvents

{
	VisualGDBPackageCommon package;
	public RunningDocumentCache(VisualGDBPackageCommon visualGDBPackage) { package = visualGDBPackage; }

	bool isSet = false;
	uint cookie;
	Dictionary<string, RunningDocumentCache.EditableBuffer> buffers = new Dictionary<string, RunningDocumentCache.EditableBuffer>();

	/// <summary>
	/// Local paths are lower-cased so that keys do not depend on file-system case; other kinds keep
	/// their case.
	/// </summary>
	static string GetKey(DocumentLocator locator)
	{
		if (locator.Kind == DocumentKind.Local)
			return locator.Path.ToLower();
		return locator.Path;
	}

	public IVsTextLines OpenTextLines(ProjectHierarchy vssolution, DocumentLocator locator, bool physicalAccess, out uint docCookie)
	{

		var someV = GetKey(locator);
		int isMini; uint sv;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vssolution.IsDocumentInProject(someV, out isMini, new VSDOCUMENTPRIORITY[1], out sv));
		// A document not yet in the project gets an item id so that it can still be opened.
		if (isMini == 0)
			sv = vssolution.GetOrAddItemId(locator);

		Guid logicalView = default(Guid);
		IVsWindowFrame windowFrame;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vssolution.OpenDocumentWindow(sv, ref logicalView, IntPtr.Zero, physicalAccess ? RunningDocumentTracker.OpenMode.Default : RunningDocumentTracker.OpenMode.ReuseOpenWindow, out windowFrame, null));
		if (windowFrame == null)
			throw new Exception("Failed to open " + someV + " - empty frame");
		object sth;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out sth));
		object y;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out y));

		var result = sth as IVsTextLines;
		// Some editors return a provider instead of the text lines directly.
		if (result == null)
			(sth as IVsTextBufferProvider)?.GetTextBuffer(out result);
		if (result == null)
			throw new Exception("Failed to open " + someV + " - not a text file");
		docCookie = Convert.ToUInt32(y);
		return result;
	}

	public IEditableBuffer GetEditableBuffer(ProjectHierarchy hierarchy, DocumentLocator locator, bool physicalAccess)
	{
		string someV = GetKey(locator);
		RunningDocumentCache.EditableBuffer value;
		// The running document table subscription is made once, on first use, so that window-hide
		// events can evict buffers.
		if (!isSet)
		{

			var rdt = package.GetService<SVsRunningDocumentTable, IVsRunningDocumentTable>();
			if (rdt == null)
				throw new NullReferenceException("Failed to get the running document table");
			rdt.AdviseRunningDocTableEvents(this, out this.cookie);
			this.isSet = true;
		}

		// Cached buffers are returned as is; the dirty check applies only when a buffer is first
		// opened.
		if (buffers.TryGetValue(someV, out value))
			return value;

		uint docCookie;
		var textLines = OpenTextLines(hierarchy, locator, physicalAccess, out docCookie);

		int dirty = 0;
		(textLines as IVsPersistDocData)?.IsDocDataDirty(out dirty);
		// A document with unsaved edits is refused, because its current text could not be told
		// apart from text this cache has changed.
		if (dirty != 0)
			throw new UnsavedChangesException(someV);

		return buffers[someV] = new EditableBuffer(locator.Path, textLines, docCookie);
	}

	/// <summary>
	/// The document's editor text as a version that the project's statement edits write to; see
	/// EditableBuffer.GetState.
	/// </summary>
	public FileState GetFileState(ProjectHierarchy hierarchy, DocumentLocator locator, bool physicalAccess)
	{
		return ((EditableBuffer)GetEditableBuffer(hierarchy, locator, physicalAccess)).GetState();
	}

	/// <summary>
	/// A text's lines as a file read line by line gives them (no empty line after the last line
	/// break), as GetFileState gives them and the project's statements are read from.
	/// </summary>
	public static string[] FileLines(string[] lines)
	{
		return lines.Length > 0 && lines[lines.Length - 1] == "" ? lines.Take(lines.Length - 1).ToArray() : lines;
	}

	public DocumentEntry CreateDocumentEntry(ProjectHierarchy vssolution, DocumentLocator locator)
	{
		string someV = GetKey(locator);
		// A document that already has an editable buffer, or is open in an editor, is not read
		// from disk; null tells the caller to use the editor copy.
		if (buffers.ContainsKey(someV))
			return null;


		if (vssolution.documentManager.IsDocumentOpen(locator.Path))
			return null;

		var content = vssolution.ReadFileText(locator);
		if (content == null)
			return null;

		return new LoadedDocument(vssolution.documentManager, locator, content);
	}

	public void CloseBuffer(DocumentLocator locator, string name)
	{
		string someV = GetKey(locator);
		RunningDocumentCache.EditableBuffer value;
		if (someV != null && buffers.TryGetValue(someV, out value))
		{
			value.Dispose();
			buffers.Remove(someV);
		}
	}

	/// <summary>
	/// Notifies clients that a document was locked the first time.
	/// </summary>
	/// <param name="docCookie">[in] Doc cookie being locked. To obtain the handle use the GetDocumentInfo method and request the VSRDTFLAGS_IsDocument flag.</param>
	/// <param name="lockType">[in] Type of lock. For a definition of user and editor locks, see the __RDT_EDITLOCK constants. In this case, the lock was a user lock.</param>
	/// <param name="readLocksCount">[in] Number of read locks placed.</param>
	/// <param name="editLocksCount">[in] Number of edit locks placed.</param>
	/// <returns>If the method succeeds, it returns S_OK. Otherwise, it returns an error code.</returns>
	public int OnAfterFirstDocumentLock(uint docCookie, uint lockType, uint readLocksCount, uint editLocksCount)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	/// <summary>
	/// Notifies clients that document was locked for the final time.
	/// </summary>
	/// <param name="docCookie">[in] Doc cookie that was unlocked. To obtain the handle, use the GetDocumentInfo method and request the VSRDTFLAGS_IsDocument flag.</param>
	/// <param name="lockType">[in] Type of lock instance released. For a definition of user and editor locks, see the __RDT_EDITLOCK constants.</param>
	/// <param name="readLocksCount">[in] Count of remaining read locks.</param>
	/// <param name="editLocksCount">[in] Count of remaining edit locks.</param>
	/// <returns>If the method succeeds, it returns S_OK. Otherwise, it returns an error code.</returns>
	public int OnBeforeLastDocumentUnlock(uint docCookie, uint lockType, uint readLocksCount, uint editLocksCount)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	/// <summary>
	/// Notifies clients that document was saved.
	/// </summary>
	/// <param name="docCookie">[in] Doc cookie being saved. To obtain the handle, use the GetDocumentInfo method and request the VSRDTFLAGS_IsDocument flag.</param>
	/// <returns>If the method succeeds, it returns S_OK. Otherwise, it returns an error code.</returns>
	public int OnAfterSave(uint docCookie)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	/// <summary>
	/// Notifies clients that the document's in-memory attributes (dirty/not-dirty) changed.
	/// </summary>
	/// <param name="docCookie">[in] Doc cookie whose in-memory attribute changed. To obtain the handle, use the GetDocumentInfo method and request the VSRDTFLAGS_IsDocument flag.</param>
	/// <param name="grfAttribs">[in] Flags being monitored. These are defined by __VSRDTATTRIB and may be combined.</param>
	/// <returns>If the method succeeds, it returns S_OK. Otherwise, it returns an error code.</returns>
	public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	/// <summary>
	/// Notifies clients that the document window is about to become visible.
	/// </summary>
	/// <param name="docCookie">[in] Doc cookie that belongs to this event. To obtain the handle, use the GetDocumentInfo method and request the VSRDTFLAGS_IsDocument flag.</param>
	/// <param name="fFirstShow">[in] Indicates whether this is the first time the document window has been shown since being opened</param>
	/// <param name="pFrame">[in] Window frame displaying the document.</param>
	/// <returns>If the method succeeds, it returns S_OK. Otherwise, it returns an error code.</returns>
	public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	/// <summary>
	/// Notifies clients that the document window was hidden.
	/// </summary>
	/// <param name="docCookie">[in] Doc cookie that belongs to this event. To obtain the handle, use the GetDocumentInfo method and request the VSRDTFLAGS_IsDocument flag.</param>
	/// <param name="pFrame">[in] Window frame displaying the document.</param>
	/// <returns>If the method succeeds, it returns S_OK. Otherwise, it returns an error code.</returns>
	public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
	{
		// Iterates over a copy because entries are removed while looping. Every buffer tied to the
		// hidden document is disposed, so its event subscription ends.
		foreach (var pair in buffers.ToArray())
			if (pair.Value.docCookie == docCookie)
			{
				pair.Value.Dispose();
				buffers.Remove(pair.Key);
			}

		return 0;
	}


	class EditableBuffer : IEditableBuffer, IDisposable, IVsTextLinesEvents
	{
		IVsTextLines textBuffer;

		uint connectionCookie;
		readonly Microsoft.VisualStudio.OLE.Interop.IConnectionPoint connectionPoint;
		string lineEnding;
		string[] lines;
		public readonly uint docCookie;

		bool disposed;

		int changeCount;

		readonly string filePath;

		readonly Dictionary<object, object> properties = new Dictionary<object, object>();

		LinkedList<TextChange> changes = new LinkedList<TextChange>();

		public EditableBuffer(string filePath, Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines, uint cookie)
		{
			this.filePath = filePath;
			textBuffer = textLines;
			docCookie = cookie;
			int lineCount;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineCount(out lineCount));
			Lines = new string[lineCount];
			for (int i = 0; i < lineCount; i++)
			{
				int length;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLengthOfLine(i, out length));
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineText(i, 0, i, length, out Lines[i]));
			}
			var guid = typeof(IVsTextLinesEvents).GUID;
			(textLines as Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer).FindConnectionPoint(ref guid, out connectionPoint);
			connectionPoint.Advise(this, out this.connectionCookie);
		}

		private int CurrentLineCount
		{
			get
			{
				int result;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineCount(out result));
				return result;
			}
		}

		public string[] Lines
		{
			get
			{
				return lines;
			}
			private set
			{
				lines = value;
			}
		}

		public Dictionary<object, object> Properties
		{
			get
			{
				return properties;
			}
		}

		public void Dispose()
		{
			disposed = true;
			state?.Invalidate();
			connectionPoint?.Unadvise(connectionCookie);
		}

		FileState state;
		int stateChangeCount;
		bool stateEndsWithLineBreak;

		/// <summary>
		/// The current text as a file version for the project's edits (its lines, as a file read
		/// line by line gives them): each edit of the version is written over the editor's text,
		/// so it shows there and is saved with the document. An edit made in the editor since, or
		/// the buffer's close, ends the version, and the next call gives a new one.
		/// </summary>
		public FileState GetState()
		{
			if (state != null && state.IsValid && stateChangeCount == changeCount)
				return state;
			state?.Invalidate();
			string[] current = ReadRange(WholeText);
			stateEndsWithLineBreak = current[current.Length - 1] == "";
			var text = new ConfigEditorOptions.LineBuffer(filePath, FileLines(current));
			var version = state = new FileState(text, (state?.Version ?? 0) + 1);
			stateChangeCount = changeCount;
			text.Changed += (s, e) =>
			{
				if (!version.IsValid)
					return;
				if (lineEnding == null)
					lineEnding = LineEndings.GetLineEnding(textBuffer, 0);
				ReplaceRange(WholeText, stateEndsWithLineBreak ? text.Lines.AppendSlow("").ToArray() : text.Lines);
				stateChangeCount = changeCount;
			};
			return state;
		}

		SourceRange WholeText
		{
			get
			{
				int last = CurrentLineCount - 1;
				return new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(last, GetLineLength(last)));
			}
		}

		public bool TryMapRange(SourceRange range)
		{
			try
			{
				MapRange(range, null);
				return true;
			}
			catch (ExternalEditException)
			{
				return false;
			}
		}

		private string[] ReadRange(SourceRange range)
		{
			if (disposed)
				throw new ObjectDisposedException(filePath + " has been closed");
			string text;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineText(range.Start.Line, range.Start.CharOffset, range.End.Line, range.End.CharOffset, out text));
			// Lines are split on "\n" and a trailing "\r" is trimmed, so both LF and CRLF text
			// give the same lines.
			return text.Split(new string[] { "\n" }, StringSplitOptions.None).Select(t => t.TrimEnd(new char[] { '\r' })).ToArray();
		}

		string FullText
		{
			get
			{
				int lineCount;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineCount(out lineCount));
				int length;
				// Reads from the start of the text to the end of the last line, which gives the
				// whole text.
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLengthOfLine(lineCount - 1, out length));
				string result;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLineText(0, 0, lineCount - 1, length, out result));
				return result;
			}
		}

		private void ReplaceRange(SourceRange range, string[] lines)
		{
			if (disposed)
				throw new ObjectDisposedException(filePath + " has been closed");
			// The line ending is detected once, on first use, and then reused for every later edit
			// of this buffer.
			if (lineEnding == null)
				lineEnding = LineEndings.GetLineEnding(textBuffer, range.Start.Line);
			string text = String.Join(lineEnding, lines);
			// ReplaceLines takes a BSTR pointer, which must be freed even when the call fails.
			var blah = Marshal.StringToBSTR(text);
			try
			{
				var span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
				var previousCount = changeCount;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.ReplaceLines(range.Start.Line, range.Start.CharOffset, range.End.Line, range.End.CharOffset, blah, text.Length, span));
				// Mapping relies on every edit being recorded through OnChangeLineText. If the
				// buffer's own replace raised no event, later ranges would be silently wrong, so
				// editing stops here instead.
				if (changeCount <= previousCount)
					throw new Exception("IVsTextLines does not report change events properly. Automatic editing is not possible.");
			}
			finally
			{
				Marshal.FreeBSTR(blah);
			}
		}

		public void OnChangeLineText(Microsoft.VisualStudio.TextManager.Interop.TextLineChange[] pTextLineChange, int fLast)
		{
			// Only the first element of the change array is recorded.
			var ch = pTextLineChange[0];
			SourceCoordinates sourceCoordinates = new SourceCoordinates(ch.iStartLine, ch.iStartIndex);
			SourceCoordinates sourceCoordinates2 = new SourceCoordinates(ch.iOldEndLine, ch.iOldEndIndex);
			SourceCoordinates sourceCoordinates3 = new SourceCoordinates(ch.iNewEndLine, ch.iNewEndIndex);
			this.changes.AddLast(new TextChange(sourceCoordinates, sourceCoordinates2, sourceCoordinates3));
			changeCount++;
		}

		public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
		{
		}

		public bool IsAlive { get { return !disposed; } }
		public int ChangeCount { get { return changeCount; } }
		public string FilePath { get { return filePath; } }

		private int GetLineLength(int line)
		{
			int length;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.GetLengthOfLine(line, out length));
			return length;
		}

		public void AppendLines(string[] newLines)
		{
			var lineCount = CurrentLineCount;
			var length = GetLineLength(lineCount - 1);
			if (lineEnding == null)
				lineEnding = LineEndings.Detect(textBuffer, lineCount - 2) ?? "\n";

			// A trailing line ending is appended so that later appends start on a fresh line.
			string text = String.Join(lineEnding, newLines) + lineEnding;
			var blah = Marshal.StringToBSTR(text);
			try
			{
				var span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
				var previousCount = changeCount;
				// Inserts at the very end of the last line.
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textBuffer.ReplaceLines(lineCount - 1, length, lineCount - 1, length, blah, text.Length, span));
				if (changeCount <= previousCount)
					throw new Exception("IVsTextLines does not report change events properly. Automatic editing is not possible.");
			}
			finally
			{
				Marshal.FreeBSTR(blah);
			}
		}

		struct TextChange
		{
			public SourceCoordinates start;
			public SourceCoordinates oldEnd;

			public SourceCoordinates newEnd;

			public TextChange(SourceCoordinates from, SourceCoordinates oldEndLinePosition, SourceCoordinates newEndLinePosition)
			{
				this.start = from;
				this.oldEnd = oldEndLinePosition;
				this.newEnd = newEndLinePosition;
			}

			public override string ToString()
			{
				return this.start.ShortForm + ", [" + this.oldEnd.ShortForm + " -> " + this.newEnd.ShortForm + "]";
			}
		}

		class ExternalEditException : Exception
		{
			public ExternalEditException() : base("The modifications to the source file prevent further automatic edits. Please save all open files.") { }
		}

		/// <summary>
		/// Rebases a range taken before some edits onto the current text by replaying every
		/// recorded change after the anchor (or all changes when the anchor is null). A change
		/// ending at or before the range start shifts the whole range; a change lying wholly inside
		/// it moves only the end; any other overlap throws ExternalEditException.
		/// </summary>
		SourceRange MapRange(SourceRange range, LinkedListNode<TextChange> after)
		{
			LinkedListNode<TextChange> linkedListNode;
			if (after != null)
			{
				linkedListNode = after.Next;
			}
			else
			{
				linkedListNode = changes.First;
			}
			if (linkedListNode == null)
			{
				return range;
			}
			SourceRange result = range;
			for (LinkedListNode<TextChange> linkedListNode2 = linkedListNode; linkedListNode2 != null; linkedListNode2 = linkedListNode2.Next)
			{
				// Changes that start at or after the range end cannot move it and are skipped.
				if (linkedListNode2.Value.start < result.End)
				{
					if (linkedListNode2.Value.oldEnd <= result.Start)
					{
						// Shift example: range (5,2)-(5,8) and a change at (3,0) whose old end is
						// (4,0) and new end (6,0). Start becomes (6,0) plus the offset from (4,0)
						// to (5,2), which is (7,2), and the end keeps the length, giving (7,8).
						SourceCoordinates tl = linkedListNode2.Value.newEnd + (result.Start - linkedListNode2.Value.oldEnd);
						result = new SourceRange(tl, tl + result.GetLength());
					}
					else if (linkedListNode2.Value.start >= result.Start && linkedListNode2.Value.oldEnd <= result.End)
					{
						// The offset from the old end of the change to the range end is preserved
						// and measured from the new end.
						TextDelta offset = result.End - linkedListNode2.Value.oldEnd;
						result = new SourceRange(result.Start, linkedListNode2.Value.newEnd + offset);
					}
					else
					{
						throw new ExternalEditException();
					}
				}
			}
			return result;
		}
		class EditableRange : ITextRange
		{
			protected readonly EditableBuffer owner;

			private bool erased;

			private readonly LinkedListNode<TextChange> anchor;

			private readonly SourceRange originalRange;

			public int StartLine
			{
				get
				{
					return this.CurrentRange().Start.Line;
				}
			}

			public IEditableBuffer Buffer
			{
				get
				{
					return this.owner;
				}
			}

			public EditableRange(EditableBuffer owner, SourceRange range, LinkedListNode<TextChange> anchor)
			{
				this.anchor = anchor;
				this.originalRange = range;
				this.owner = owner;
			}

			public void Erase(bool trimBlankLines)
			{
				SourceRange range = this.CurrentRange();
				int lineCount;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(this.owner.textBuffer.GetLineCount(out lineCount));
				int line = range.End.Line;
				// Erasing may extend the range over the line break and blank lines that follow it,
				// so no empty gap is left behind. This is skipped when the range already ends on
				// the last line.
				if (line < lineCount - 1)
				{
					var to = Math.Min(line + 2, lineCount - 1);
					string lt;
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(this.owner.textBuffer.GetLineText(range.End.Line, range.End.CharOffset, to, 0, out lt)))
					{
						// When the next line is the last one, it is absorbed only if it is blank,
						// which removes the trailing line entirely.
						if (line == lineCount - 2)
						{
							//Special case: in this case, there can be no newline at the end
							if (lt.Trim() == "")
								range = new SourceRange(range.Start, new SourceCoordinates(lineCount - 1, 0));
						}
						else
						{
							var split = lt.Split('\n').Select(t => t.Trim()).ToArray();
							// With trimBlankLines, a blank rest-of-line followed by a blank line
							// extends the erase through two line breaks; otherwise a blank
							// rest-of-line extends it through one.
							if (trimBlankLines && split.Length >= 2 && split[0].Trim() == "" && split[1].Trim() == "")
								range = new SourceRange(range.Start, new SourceCoordinates(line + 2, 0));
							else if (split[0].Trim() == "")
								range = new SourceRange(range.Start, new SourceCoordinates(line + 1, 0));
						}
					}
				}
				this.owner.ReplaceRange(range, new string[0]);
				// After erasing, GetText returns nothing and SetText throws, because the mapped
				// range no longer exists.
				this.erased = true;
			}

			private SourceRange CurrentRange()
			{
				return this.owner.MapRange(this.originalRange, this.anchor);
			}

			public string[] GetText()
			{
				if (this.erased)
				{
					return new string[0];
				}
				return this.owner.ReadRange(this.CurrentRange());
			}

			public void SetText(string[] newLines)
			{
				if (this.erased)
				{
					throw new Exception("Cannot replace contents of a block that has been erased");
				}
				this.owner.ReplaceRange(this.CurrentRange(), newLines);
			}

			public override string ToString()
			{
				SourceRange range = this.CurrentRange();
				if (range.Equals(this.originalRange))
				{
					return string.Format("({0})", this.originalRange);
				}
				return string.Format("({0} => {1})", this.originalRange, range);
			}
		}

		public ITextRange CreateRange(SourceRange range)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(this.filePath + " has been closed");
			}
			// Fails early if edits made since the buffer was captured already overlap the range,
			// rather than failing on the first read or write.
			if (!this.TryMapRange(range))
			{
				throw new ExternalEditException();
			}
			// A null anchor makes the range replay every recorded change, because the range refers
			// to the text as it was when the buffer was opened.
			return new EditableRange(this, range, null);
		}

		public ITextRange InsertLines(SourceCoordinates position, string[] newLines, InsertMode mode)
		{
			// An empty insert would give a range with no lines, which the last-line arithmetic
			// below cannot represent.
			if (newLines.Length == 0)
			{
				throw new Exception("Cannot create an empty editable range");
			}
			// A negative or int.MaxValue offset means the end of the line. It is read from the
			// Lines snapshot taken at construction and is then remapped through the recorded
			// changes.
			if (position.CharOffset < 0 || position.CharOffset == int.MaxValue)
			{
				position.CharOffset = this.Lines[position.Line].Length;
			}
			var coordinates = this.MapRange(SourceRange.FromPoint(position), null).Start;
			SourceRange range;
			EditableRange editable;
			if (mode == InsertMode.After)
			{
				// In After mode, a leading empty element turns the insert into a line break
				// followed by the new lines. The range therefore starts on the next line, and its
				// last line is firstLine + newLines.Length - 2 because of the extra element.
				newLines = newLines.PrependSlow("").ToArray();
				this.ReplaceRange(SourceRange.FromPoint(coordinates), newLines);
				int firstLine = coordinates.Line + 1;
				int lastLine = firstLine + newLines.Length - 2;
				int lastLength = this.GetLineLength(lastLine);
				range = new SourceRange(new SourceCoordinates(firstLine, 0), new SourceCoordinates(lastLine, lastLength));
			}
			else
			{
				// In Before mode, a trailing empty element ends the inserted block with a line
				// break, so the original text moves down; that extra element is again excluded
				// from lastLine.
				newLines = newLines.AppendSlow("").ToArray();
				// Inserting before a line equal to the line count means the target is one past the
				// last line. A line break is added first so that the target line exists.
				if (coordinates.Line == CurrentLineCount)
				{
					var lastLineEnd = new SourceCoordinates(coordinates.Line - 1, GetLineLength(coordinates.Line - 1));
					ReplaceRange(SourceRange.FromPoint(lastLineEnd), new string[] { "", "" });
					// The helper line break is dropped from the change list so that it does not
					// shift ranges that were mapped before it.
					if (this.changes.Last.Value.start == lastLineEnd && this.changes.Last.Value.oldEnd == lastLineEnd)
						this.changes.RemoveLast();
				}
				this.ReplaceRange(SourceRange.FromPoint(coordinates), newLines);
				int firstLine = coordinates.Line;
				int lastLine = firstLine + newLines.Length - 2;
				int lastLength = this.GetLineLength(lastLine);
				range = new SourceRange(new SourceCoordinates(firstLine, 0), new SourceCoordinates(lastLine, lastLength));
			}
			// Anchoring at the last change means later mapping replays only edits made after this
			// insertion, since this insertion already produced the computed range.
			editable = new EditableRange(this, range, this.changes.Last);
			return editable;
		}
	}

	class LoadedDocument : DocumentEntry
	{
		DocumentLocator document;
		string[] lines;
		RunningDocumentTracker tracker;

		public LoadedDocument(RunningDocumentTracker tracker, DocumentLocator locator, string content)
		{
			this.tracker = tracker;
			this.document = locator;
			// Splits the same way as ReadRange, so both LF and CRLF files give lines without
			// terminators.
			this.lines = content.Split(new string[] { "\n" }, StringSplitOptions.None);
			for (int i = 0; i < Lines.Length; i++)
				Lines[i] = Lines[i].TrimEnd(new char[] { '\r' });
		}

		public DocumentLocator Document { get { return document; } }
		public string[] Lines { get { return lines; } }

		public DocumentAccess Access
		{
			get
			{
				// Access is re-evaluated on each read, because the document may be opened or
				// closed in the editor after it was loaded.
				if (tracker.IsDocumentOpen(Document.Path))
					return DocumentAccess.Editor;
				else
					return DocumentAccess.File;
			}
		}
	}
}
