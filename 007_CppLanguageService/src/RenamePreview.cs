/*
 * Supplies a rename preview dialog. The engine provides the dialog's title, description, warning
 * and confirmation text, and builds a three-level tree from the rename session: a root item per
 * change, a file item per file and a reference item per reference. The list classes wrap one level
 * of items by index and create a new list whenever a container is expanded. Selecting an item
 * loads its file into the preview view, puts a marker on every reference and shows the included
 * ones with the new name. Toggling a reference flips the IsIncluded flag that ApplyChanges later
 * passes on through the session's ApplyRename.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using Microsoft.VisualStudio;
using System.Linq;
using System.IO;

/// <summary>
/// Acts both as the engine the dialog queries and as the marker client passed to CreateLineMarker
/// for every reference marker in the preview buffer.
/// </summary>
class RenamePreview : IVsPreviewChangesEngine, IVsTextMarkerClient
{
	/// <summary>
	/// Marker type ids given to CreateLineMarker and SetType. SelectMarker switches one marker to
	/// the selected type and returns the previously selected marker to the plain type.
	/// </summary>
	const int ReferenceMarkerType = 34;
	const int SelectedReferenceMarkerType = 33;
	/// <summary>
	/// Returned from every reference toggle so the tree refreshes the toggled item's parents and
	/// children.
	/// </summary>
	const _VSTREESTATECHANGEREFRESH RefreshAfterToggle = _VSTREESTATECHANGEREFRESH.TSCR_PARENTSCHILDREN;

	/// <summary>
	/// Holds every reference, grouped both by file and by change. Its ReferenceLocation objects are
	/// shared with the tree items, and toggles and marker creation change them.
	/// </summary>
	RenameSession refs;
	/// <summary>
	/// oldFullName appears only in the description. oldName appears in the title and in
	/// RefreshReference when a reference is switched back off.
	/// </summary>
	readonly string oldFullName, oldName, newName;
	/// <summary>
	/// Session the rename started from; it supplies the host, the parser backend and the file that
	/// root items show.
	/// </summary>
	SourceFileSession kpackage;
	/// <summary>
	/// Image list from the host engine; its handle is passed to every list as hImageList.
	/// </summary>
	public readonly ImageList changeImages;
	/// <summary>
	/// References that currently carry a marker in the preview buffer; they are invalidated and
	/// cleared before another file is loaded.
	/// </summary>
	List<RenameSession.ReferenceLocation> allMarkers = new List<RenameSession.ReferenceLocation>();

	public RenamePreview(RenameSession allReferences, string oldFullName, string oldName, string newName, SourceFileSession package, SourceCoordinates position)
	{
		this.refs = allReferences; this.oldFullName = oldFullName; this.oldName = oldName; this.newName = newName;
		this.kpackage = package; this.changeImages = package.Host.EngineInstance.GetImageList();
	}
	/// <summary>
	/// Collapses a chain of single containers: while the list holds exactly one container, the list
	/// is replaced by that container's children. For example, one change in one file puts that
	/// file's reference items at the top level. A null list returns null.
	/// </summary>
	static IPreviewItem[] FlattenSingleFileNode(IPreviewItem[] list)
	{
		for (; ; )
		{
			if (list == null) return null;
			if (list != null && list.Length == 1 && list[0] is IChildrenContainer) list = (list[0] as IChildrenContainer).Children; else break;
		}
		return list;
	}
	/// <summary>
	/// Combines check states over a subtree. NONE items leave the result unchanged, containers
	/// contribute their own combined state, and any mix of checked and unchecked gives MIXED. For
	/// example, [CHECKED, NONE, UNCHECKED] goes NONE, CHECKED, CHECKED, MIXED. An empty list gives
	/// NONE.
	/// </summary>
	static __PREVIEWCHANGESITEMCHECKSTATE GetFullState(IEnumerable<IPreviewItem> list)
	{
		__PREVIEWCHANGESITEMCHECKSTATE ret = __PREVIEWCHANGESITEMCHECKSTATE.PCICS_NONE;
		foreach (var v in list)
		{
			var ch = (v is IChildrenContainer) ? GetFullState((v as IChildrenContainer).Children) : v.CheckState;
			switch (ch)
			{
				case __PREVIEWCHANGESITEMCHECKSTATE.PCICS_CHECKED:
					if (ret == __PREVIEWCHANGESITEMCHECKSTATE.PCICS_UNCHECKED || ret == __PREVIEWCHANGESITEMCHECKSTATE.PCICS_MIXED) ret = __PREVIEWCHANGESITEMCHECKSTATE.PCICS_MIXED;
					else ret = __PREVIEWCHANGESITEMCHECKSTATE.PCICS_CHECKED;
					break;
				case __PREVIEWCHANGESITEMCHECKSTATE.PCICS_UNCHECKED:
					if (ret == __PREVIEWCHANGESITEMCHECKSTATE.PCICS_CHECKED || ret == __PREVIEWCHANGESITEMCHECKSTATE.PCICS_MIXED) ret = __PREVIEWCHANGESITEMCHECKSTATE.PCICS_MIXED;
					else ret = __PREVIEWCHANGESITEMCHECKSTATE.PCICS_UNCHECKED;
					break;
				case __PREVIEWCHANGESITEMCHECKSTATE.PCICS_MIXED:
					ret = __PREVIEWCHANGESITEMCHECKSTATE.PCICS_MIXED;
					break;
			}
		}
		return ret;
	}

	#region IVsPreviewChangesEngine Members

	/// <summary>
	/// Applies the rename through the session using the parser backend. The host's reparseCount is
	/// raised for the duration and lowered in finally, so it is restored even if ApplyRename
	/// throws. Exceptions still reach the caller.
	/// </summary>
	public int ApplyChanges()
	{
		try
		{
			System.Threading.Interlocked.Increment(ref kpackage.Host.reparseCount);
			refs.ApplyRename(kpackage.ParserBackend, newName);
		}
		finally
		{
			System.Threading.Interlocked.Decrement(ref kpackage.Host.reparseCount);
		}
		return 0;
	}

	/// <summary>
	/// Text for the dialog's confirmation button.
	/// </summary>
	public int GetConfirmation(out string r7)
	{
		r7 = "Rename";
		return 0;
	}

	/// <summary>
	/// Node of the preview tree. Selection is a start column and length within DisplayText, where a
	/// zero length means no selection. Toggle returns the refresh the tree should perform.
	/// </summary>
	private interface IPreviewItem
	{
		string DisplayText { get; }
		string ToolTipText { get; }
		int ImageIndex { get; }
		__PREVIEWCHANGESITEMCHECKSTATE CheckState { get; }
		KeyValuePair<int, int> Selection { get; }
		void NavigateTo(IVsTextView pView);
		_VSTREESTATECHANGEREFRESH Toggle();
	}
	/// <summary>
	/// Implemented by items that expand; Children builds a new array on every access.
	/// </summary>
	private interface IChildrenContainer
	{
		IPreviewItem[] Children { get; }
	}

	public int GetDescription(out string pbstrDescription)
	{
		pbstrDescription = string.Format("Rename '{0}' to '{1}'", oldFullName, newName);
		return 0;
	}

	public int GetHelpContext(out string pbstrHelpString)
	{
		pbstrHelpString = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// Builds one root item per change and collapses single-container chains. The result is wrapped
	/// with the image list handle as the top-level tree list.
	/// </summary>
	public int GetRootChangesList(out object pVariant)
	{
		IPreviewItem[] top = refs.Changes.ToArray().Select(t => (IPreviewItem)new RootItem(this, t)).ToArray();
		top = FlattenSingleFileNode(top);
		pVariant = new ChangesList(top, changeImages.Handle);
		return 0;
	}

	/// <summary>
	/// Index-based tree list over one level of items. Each indexed member returns E_INVALIDARG for
	/// an index past the end instead of throwing.
	/// </summary>
	class ChangesListBase
	{
		internal readonly IPreviewItem[] Items;
		protected readonly System.IntPtr ImageListHandle;
		public ChangesListBase(IPreviewItem[] list, IntPtr hImgList)
		{
			this.Items = list; this.ImageListHandle = hImgList;
		}

		/// <summary>
		/// Fills the single display record. It sets the image and selected image from the item,
		/// adds a forced selection when the item reports a nonzero length, and packs the check
		/// state into State, shifted left by 12, alongside TDS_FORCESELECT.
		/// </summary>
		public int GetDisplayData(uint index, VSTREEDISPLAYDATA[] pDisplayData)
		{
			if (index >= Items.Length) return VSConstants.E_INVALIDARG;
			if (pDisplayData == null || pDisplayData.Length < 1) return VSConstants.E_FAIL;
			uint imgPos;
			// ImageIndex is reinterpreted without overflow checks and then cut to 16 bits, so only
			// its low 16 bits reach the tree.
			unchecked { imgPos = (uint)Items[index].ImageIndex; }
			pDisplayData[0].Image = pDisplayData[0].SelectedImage = (ushort)imgPos;
			pDisplayData[0].hImageList = ImageListHandle;
			pDisplayData[0].Mask = (uint)(_VSTREEDISPLAYMASK.TDM_IMAGE | _VSTREEDISPLAYMASK.TDM_SELECTEDIMAGE);
			// File and root items return a default pair, so only reference items force a
			// selection. For example, start 4 with length 3 highlights three characters from
			// column 4 of the reference's text.
			var sel = Items[index].Selection;
			if (sel.Value != 0)
			{
				pDisplayData[0].ForceSelectStart = (ushort)sel.Key;
				pDisplayData[0].ForceSelectLength = (ushort)sel.Value;
				pDisplayData[0].Mask |= (uint)_VSTREEDISPLAYMASK.TDM_FORCESELECT;
			}
			pDisplayData[0].State = (uint)_VSTREEDISPLAYSTATE.TDS_FORCESELECT | (((uint)Items[index].CheckState) << 12);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Containers report themselves as expandable; reference items do not.
		/// </summary>
		public int GetExpandable(uint index, out int pfExpandable)
		{
			if (index >= Items.Length) { pfExpandable = 0; return VSConstants.E_INVALIDARG; }
			pfExpandable = Items[index] is IChildrenContainer ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int GetItemCount(out uint pcItems)
		{
			pcItems = (uint)Items.Length;
			return VSConstants.S_OK;
		}

		public int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string pbstrText)
		{
			if (index >= Items.Length) { pbstrText = null; return VSConstants.E_INVALIDARG; }
			pbstrText = Items[index].DisplayText;
			// Tabs become spaces because reference items display source text.
			if (pbstrText != null) pbstrText = pbstrText.Replace('\t', ' ');
			return VSConstants.S_OK;
		}

		public int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string pbstrText)
		{
			if (index >= Items.Length) { pbstrText = null; return VSConstants.E_INVALIDARG; }
			pbstrText = Items[index].ToolTipText;
			return VSConstants.S_OK;
		}

		public int OnClose(VSTREECLOSEACTIONS[] ptca)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Called when a row is selected. The item loads its file into the supplied view and, for a
		/// reference, selects its marker. A view that is not an IVsTextView is rejected.
		/// </summary>
		public int OnRequestSource(uint itemindex, object pUnkTextView)
		{
			if (itemindex >= Items.Length || !(pUnkTextView is IVsTextView)) return VSConstants.E_INVALIDARG;
			Items[itemindex].NavigateTo(pUnkTextView as IVsTextView);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// On containers, Toggle changes nothing and returns the default refresh value; on
		/// references it flips inclusion.
		/// </summary>
		public int ToggleState(uint index, out uint pResultantState)
		{
			if (index >= Items.Length) { pResultantState = 0; return VSConstants.E_INVALIDARG; }
			pResultantState = (uint)Items[index].Toggle();
			return VSConstants.S_OK;
		}
	}

	/// <summary>
	/// Variant list for IVsSimplePreviewChangesList; its expanded lists are of the same class.
	/// </summary>
	class ExpandedChangesList : ChangesListBase, IVsSimplePreviewChangesList
	{
		public ExpandedChangesList(IPreviewItem[] list, IntPtr hImgList)
			: base(list, hImgList)
		{
		}

		/// <summary>
		/// Finds the container whose Children array is the same instance as the given list's Items.
		/// With no match, it gives uint.MaxValue and E_INVALIDARG.
		/// </summary>
		public int LocateExpandedList(IVsSimplePreviewChangesList pList, out uint itemindex)
		{
			if (!(pList is ChangesListBase)) { itemindex = uint.MaxValue; return VSConstants.E_INVALIDARG; }
			for (int i = 0; i < Items.Length; i++)
				if (Items[i] is IChildrenContainer && (Items[i] as IChildrenContainer).Children == (pList as ChangesListBase).Items)
				{
					itemindex = (uint)i;
					return VSConstants.S_OK;
				}
			itemindex = uint.MaxValue;
			return VSConstants.E_INVALIDARG;
		}

		/// <summary>
		/// Expanding a container builds a new list over a freshly built Children array; reference
		/// items cannot be expanded.
		/// </summary>
		public int GetExpandedList(uint itemindex, out int pfExpanded, out IVsSimplePreviewChangesList ppList)
		{
			if (itemindex >= Items.Length) { pfExpanded = 0; ppList = null; return VSConstants.E_INVALIDARG; }
			if (Items[itemindex] is IChildrenContainer)
			{
				pfExpanded = 1; ppList = new ExpandedChangesList((Items[itemindex] as IChildrenContainer).Children, ImageListHandle);
				return VSConstants.S_OK;
			}
			pfExpanded = 0; ppList = null; return VSConstants.E_INVALIDARG;
		}
	}

	/// <summary>
	/// Top-level list handed to the dialog. Expanding an item yields another ChangesList over that
	/// item's children.
	/// </summary>
	class ChangesList : ChangesListBase, IVsPreviewChangesList, IVsLiteTreeList
	{
		public ChangesList(IPreviewItem[] list, IntPtr hImgList)
			: base(list, hImgList)
		{

		}

		#region IVsPreviewChangesList Members

		public int GetExpandedList(uint itemindex, out int pfExpanded, out IVsLiteTreeList ppList)
		{
			if (itemindex >= Items.Length) { pfExpanded = 0; ppList = null; return VSConstants.E_INVALIDARG; }
			if (Items[itemindex] is IChildrenContainer)
			{
				pfExpanded = 1; ppList = new ChangesList((Items[itemindex] as IChildrenContainer).Children, ImageListHandle);
				return VSConstants.S_OK;
			}
			pfExpanded = 0; ppList = null; return VSConstants.E_INVALIDARG;
		}

		public int GetFlags(out uint pFlags)
		{
			pFlags = 0; return VSConstants.S_OK;
		}

		/// <summary>
		/// Incremental change lists are not provided; UpdateCounter always reports zero.
		/// </summary>
		public int GetListChanges(ref uint pCount, VSTREELISTITEMCHANGE[] rgListChanges)
		{
			return VSConstants.E_FAIL;
		}

		public int GetText(uint itemindex, VSTREETEXTOPTIONS tto, out string pbstrText)
		{
			if (itemindex >= Items.Length) { pbstrText = null; return VSConstants.E_INVALIDARG; }
			pbstrText = Items[itemindex].DisplayText;
			if (pbstrText != null) pbstrText = pbstrText.Replace('\t', ' ');
			return VSConstants.S_OK;
		}

		public int GetTipText(uint itemindex, VSTREETOOLTIPTYPE eTipType, out string pbstrText)
		{
			if (itemindex >= Items.Length) { pbstrText = null; return VSConstants.E_INVALIDARG; }
			pbstrText = Items[itemindex].ToolTipText;
			return VSConstants.S_OK;
		}

		public int LocateExpandedList(IVsLiteTreeList pList, out uint itemindex)
		{
			if (!(pList is ChangesListBase)) { itemindex = uint.MaxValue; return VSConstants.E_INVALIDARG; }
			for (int i = 0; i < Items.Length; i++)
				if (Items[i] is IChildrenContainer && (Items[i] as IChildrenContainer).Children == (pList as ChangesListBase).Items)
				{
					itemindex = (uint)i;
					return VSConstants.S_OK;
				}
			itemindex = uint.MaxValue;
			return VSConstants.E_INVALIDARG;
		}

		public int UpdateCounter(out uint pCurUpdate, out uint pgrfChanges)
		{
			pCurUpdate = pgrfChanges = 0; return VSConstants.S_OK;
		}
		#endregion
	}



	/// <summary>
	/// Tree leaf for one reference. It shares the session's ReferenceLocation, so toggling here
	/// changes what ApplyRename edits.
	/// </summary>
	class ReferenceItem : IPreviewItem
	{
		RenamePreview parent;
		RenameSession.ReferenceLocation reference;
		string fileName;
		public ReferenceItem(RenamePreview parent, RenameSession.ReferenceLocation reference, string fileName)
		{
			this.parent = parent; this.reference = reference;
			this.fileName = fileName;
		}
		#region IPreviewItem Members

		public string DisplayText
		{
			get { return reference.Span.Source; }
		}

		public string ToolTipText
		{
			get { return reference.Span.Source; }
		}

		/// <summary>
		/// Mismatched references show the warning image; the others show the reference image.
		/// </summary>
		public int ImageIndex
		{
			get { return parent.kpackage.Host.GetImageIndex(reference.Mismatched ? CppLanguageEngine.ImageIndex.Warning : CppLanguageEngine.ImageIndex.Reference); }
		}

		/// <summary>
		/// Mismatched references get no checkbox, since neither the preview nor ApplyRename
		/// replaces them, whatever IsIncluded says.
		/// </summary>
		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get
			{
				if (reference.Mismatched) return __PREVIEWCHANGESITEMCHECKSTATE.PCICS_NONE;
				return reference.IsIncluded ? __PREVIEWCHANGESITEMCHECKSTATE.PCICS_CHECKED : __PREVIEWCHANGESITEMCHECKSTATE.PCICS_UNCHECKED;
			}
		}

		public KeyValuePair<int, int> Selection { get { return new KeyValuePair<int, int>(reference.Span.Start, reference.Span.Length); } }

		/// <summary>
		/// Loads the file, or keeps it if it is already shown, then selects this reference's marker
		/// and moves the caret to it.
		/// </summary>
		public void NavigateTo(IVsTextView pView)
		{
			parent.LoadFileIntoView(pView, fileName);
			parent.SelectMarker(pView, reference.Marker);
		}

		/// <summary>
		/// Flips inclusion, then updates the preview text for this one reference.
		/// </summary>
		public _VSTREESTATECHANGEREFRESH Toggle()
		{
			reference.IsIncluded = !reference.IsIncluded;
			parent.RefreshReference(fileName, reference);
			return RefreshAfterToggle;
		}

		#endregion
	}

	/// <summary>
	/// Tree node for one file within a change; its children are that change's references in the
	/// file.
	/// </summary>
	class FileItem : IPreviewItem, IChildrenContainer
	{
		RenamePreview parent;
		KeyValuePair<string, List<RenameSession.ReferenceLocation>> file;
		SymbolKind kind;
		public FileItem(RenamePreview parent, KeyValuePair<string, List<RenameSession.ReferenceLocation>> file, SymbolKind kind)
		{
			this.parent = parent; this.file = file;
			this.kind = kind;
		}
		#region IPreviewItem Members

		/// <summary>
		/// Shows only the file name of the resolved path; the tooltip shows the full resolved path.
		/// </summary>
		public string DisplayText
		{
			get { return System.IO.Path.GetFileName(CppLanguageEngine.ResolveCaseInsensitivePath(file.Key)); }
		}

		public string ToolTipText
		{
			get { return CppLanguageEngine.ResolveCaseInsensitivePath(file.Key); }
		}

		public int ImageIndex
		{
			get { return parent.kpackage.Host.GetImageIndex(CppLanguageEngine.ImageIndex.File); }
		}

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get { return __PREVIEWCHANGESITEMCHECKSTATE.PCICS_NONE; }
		}

		public KeyValuePair<int, int> Selection { get { return new KeyValuePair<int, int>(); } }
		public void NavigateTo(IVsTextView pView)
		{
			parent.LoadFileIntoView(pView, file.Key);
		}

		#endregion
		#region IChildrenContainer Members

		public IPreviewItem[] Children
		{
			get
			{
				// For identifier kinds, mismatched references are hidden. For other kinds they are
				// listed with the warning image, which matches MarkMismatches counting only
				// non-identifier mismatches.
				if (kind == SymbolKind.identifier || kind == SymbolKind.identifier_red)
					return file.Value.Where(t => !t.Mismatched).Select(t => new ReferenceItem(parent, t, file.Key)).ToArray();
				else
					return file.Value.ToArray().Select(t => new ReferenceItem(parent, t, file.Key)).ToArray();
			}
		}

		public _VSTREESTATECHANGEREFRESH Toggle()
		{
			return default(_VSTREESTATECHANGEREFRESH);
		}

		#endregion
	}

	/// <summary>
	/// Tree node for one change from the session; its children are one file item per file.
	/// </summary>
	class RootItem : IPreviewItem, IChildrenContainer
	{
		RenamePreview parent;
		RenameSession.RenameChange change;
		public RootItem(RenamePreview parent, RenameSession.RenameChange change)
		{
			this.parent = parent; this.change = change;
		}

		#region IPreviewItem Members
		public string DisplayText { get { return change.Name; } }
		public string ToolTipText { get { return null; } }
		/// <summary>
		/// Unlike the other items, this index does not go through Host.GetImageIndex.
		/// </summary>
		public int ImageIndex { get { return (int)SymbolCompletionItem.MapTypeKind(change.Kind) * 6; } }
		public __PREVIEWCHANGESITEMCHECKSTATE CheckState { get { return __PREVIEWCHANGESITEMCHECKSTATE.PCICS_NONE; } }
		public KeyValuePair<int, int> Selection { get { return new KeyValuePair<int, int>(); } }
		/// <summary>
		/// Root nodes have no location of their own, so selecting one shows the file the session
		/// was started from.
		/// </summary>
		public void NavigateTo(IVsTextView pView)
		{
			parent.LoadFileIntoView(pView, parent.kpackage.FilePath);
		}

		public _VSTREESTATECHANGEREFRESH Toggle()
		{
			return default(_VSTREESTATECHANGEREFRESH);
		}
		#endregion
		#region IChildrenContainer Members

		public IPreviewItem[] Children
		{
			get
			{
				return change.ReferencesByFile.ToArray().Select(t => new FileItem(parent, t, change.Kind)).ToArray();
			}
		}

		#endregion
	}

	#endregion

	#region IVsTextMarkerClient Members
	/// <summary>
	/// File whose text currently fills the preview buffer; LoadFileIntoView rebuilds the buffer
	/// only when the requested file differs.
	/// </summary>
	string currentlyShownFile;
	/// <summary>
	/// Last view passed to LoadFileIntoView; RefreshReference does nothing until a view has been
	/// set.
	/// </summary>
	IVsTextView currentView;
	/// <summary>
	/// Replaces the preview buffer with the file's text, marks every reference and applies the
	/// included renames. Requesting the same file again rebuilds nothing unless
	/// forceRecreateMarkers is set, so toggles made since the last load are applied by
	/// RefreshReference.
	/// </summary>
	internal void LoadFileIntoView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView, string fileName, bool forceRecreateMarkers = false)
	{
		currentView = pView;
		if (currentlyShownFile != fileName || forceRecreateMarkers)
		{
			// Markers belong to the old buffer contents, so each one is invalidated and detached
			// from its reference before the text is replaced.
			foreach (var v in allMarkers)
			{
				if (v.Marker != null) v.Marker.Invalidate();
				v.Marker = null;
			}
			allMarkers.Clear();

			// Throws when the backend cannot supply the file's text or the view has no buffer.
			var item = kpackage.ParserBackend.LoadSourceText(fileName);
			if (item == null) throw new Exception("Cannot fetch contents for " + fileName);

			IVsTextLines pBuffer;
			if (ErrorHandler.Failed(pView.GetBuffer(out pBuffer)) || pBuffer == null) throw new Exception("Cannot get IVsTextLines for refactoring view");
			int lines;
			// The end coordinate is the last line and its length, so the whole buffer is replaced.
			// For 3 lines with a last line of 10 characters, the range is (0,0) to (2,10).
			pBuffer.GetLineCount(out lines);
			int lineLength;
			pBuffer.GetLengthOfLine(lines - 1, out lineLength);

			TextBufferHelpers.ReplaceText(pBuffer, new SourceCoordinates(0, 0), new SourceCoordinates(lines - 1, lineLength), item.Text);

			currentlyShownFile = fileName;
			List<RenameSession.ReferenceLocation> markers;
			// Markers are created on the original text before any replacement, so RefreshReference
			// can later read each reference's current text through its marker's span. A failed
			// creation leaves the reference without a marker.
			if (refs.ReferencesByFile.TryGetValue(fileName, out markers))
			{
				foreach (var v in markers)
				{
					IVsTextLineMarker[] marker = new IVsTextLineMarker[1];
					if (ErrorHandler.Succeeded(pBuffer.CreateLineMarker(ReferenceMarkerType, v.Span.Line, v.Span.Start, v.Span.Line, v.Span.Start + v.Span.Length, this, marker)))
					{
						if (marker[0] != null)
						{
							v.Marker = marker[0];
							allMarkers.Add(v);
						}
					}
				}
				// Only included, matched references are shown renamed, using spans computed for
				// the original text.
				for (int ir = markers.Count - 1; ir >= 0; ir--)
					if (markers[ir].IsIncluded && !markers[ir].Mismatched)
						pView.ReplaceTextOnLine(markers[ir].Span.Line, markers[ir].Span.Start, markers[ir].Span.Length, newName, newName.Length);
			}

			// The selected marker was invalidated above, so the selection is reset.
			selected = null;

			// Tags the buffer with the language service id taken from CppLanguageEngine's type
			// GUID.
			Guid langId = typeof(CppLanguageEngine).GUID; pBuffer.SetLanguageServiceID(ref langId);
		}
	}

	/// <summary>
	/// Marker currently shown with the selected type.
	/// </summary>
	IVsTextLineMarker selected;
	/// <summary>
	/// Does nothing for a reference without a marker, or when the marker's span cannot be read.
	/// </summary>
	internal void SelectMarker(IVsTextView pView, IVsTextLineMarker marker)
	{
		if (marker == null) return;
		TextSpan[] span = new TextSpan[1];
		if (ErrorHandler.Succeeded(marker.GetCurrentSpan(span)))
		{
			if (selected != null)
				selected.SetType(ReferenceMarkerType);
			pView.SetCaretPos(span[0].iStartLine, span[0].iStartIndex);
			marker.SetType(SelectedReferenceMarkerType);
			selected = marker;
		}
	}

	/// <summary>
	/// Updates the preview after a toggle. A reference in another file reloads that file, which
	/// applies every current inclusion state. Otherwise the text at the marker is swapped in place:
	/// when a foo-to-bar reference becomes included, the marker must read foo and is set to bar,
	/// and the reverse happens on exclusion. Any other text, a missing marker or a failed lookup
	/// forces a full reload of the file.
	/// </summary>
	internal void RefreshReference(string fileName, RenameSession.ReferenceLocation renameReference)
	{
		if (currentView == null) return;
		if (fileName != currentlyShownFile)
		{
			LoadFileIntoView(currentView, fileName, false);
			SelectMarker(currentView, renameReference.Marker);
			return;
		}
		if (renameReference.Marker != null)
		{
			TextSpan[] span = new TextSpan[1];
			IVsTextLines pBuffer;
			if (ErrorHandler.Succeeded(currentView.GetBuffer(out pBuffer)) && pBuffer != null && ErrorHandler.Succeeded(renameReference.Marker.GetCurrentSpan(span)))
			{
				var newN = renameReference.IsIncluded ? newName : oldName;
				var oldN = renameReference.IsIncluded ? oldName : newName;

				string current;
				currentView.GetTextStream(span[0].iStartLine, span[0].iStartIndex, span[0].iEndLine, span[0].iEndIndex, out current);
				if (current == oldN)
				{
					TextBufferHelpers.ReplaceText(pBuffer, new SourceCoordinates(span[0].iStartLine, span[0].iStartIndex), new SourceCoordinates(span[0].iEndLine, span[0].iEndIndex), newN);
					return;
				}
			}
		}
		LoadFileIntoView(currentView, fileName, true);
		SelectMarker(currentView, renameReference.Marker);
	}

	/// <summary>
	/// Marker commands are not supported; the remaining marker callbacks accept notifications
	/// without acting on them.
	/// </summary>
	public int ExecMarkerCommand(Microsoft.VisualStudio.TextManager.Interop.IVsTextMarker pMarker, int iItem)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetMarkerCommandInfo(Microsoft.VisualStudio.TextManager.Interop.IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetTipText(Microsoft.VisualStudio.TextManager.Interop.IVsTextMarker pMarker, string[] pbstrText = null)
	{
		return VSConstants.E_NOTIMPL;
	}

	public void MarkerInvalidated()
	{
	}

	public int OnAfterMarkerChange(Microsoft.VisualStudio.TextManager.Interop.IVsTextMarker pMarker)
	{
		return VSConstants.S_OK;
	}

	public void OnAfterSpanReload()
	{
	}

	public void OnBeforeBufferClose()
	{

	}

	public void OnBufferSave(string pszFileName)
	{
	}
	#endregion

	/// <summary>
	/// Label shown above the preview text view.
	/// </summary>
	public int GetTextViewDescription(out string pVal)
	{
		pVal = "&Preview Code Changes:";
		return VSConstants.S_OK;
	}

	public int GetTitle(out string pVal)
	{
		pVal = string.Format("Rename '{0}' to '{1}'", oldName, newName);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Reports a warning only when MarkMismatches counted mismatches, which leaves out identifier
	/// kinds. Otherwise it gives no text.
	/// </summary>
	public int GetWarning(out string pbstrText, out int pfIsError)
	{
		if (refs.MismatchCount != 0)
		{
			pbstrText = string.Format("Found {0} references with mismatching names that will not be automatically renamed. Please review them carefully before committing the rename.", refs.MismatchCount);
			pfIsError = (int)__PREVIEWCHANGESWARNINGLEVEL.PCWL_Warning;
			return VSConstants.S_OK;
		}
		pbstrText = null;
		pfIsError = 0;
		return VSConstants.S_OK;
	}
}
