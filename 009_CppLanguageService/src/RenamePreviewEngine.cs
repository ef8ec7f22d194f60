/*
 * Drives a rename preview dialog over a ReferenceSet. It shows a three-level tree of groups, files
 * and references, and loads a preview view whose buffer holds a file's text with the checked
 * renames already applied. LoadPreview, SetActiveMarker and ApplyMarkerEdit share currentFile,
 * previewView, activeMarker and the markers stored on each location. Tree nodes are IPreviewItem
 * objects wrapped by PreviewList, and a list for a node's children is built when the node is
 * expanded. Toggling a reference's checkbox flips Included and patches the preview text in place.
 * ApplyChanges hands the final set to ReferenceSet.ApplyRename.
 */
#pragma warning disable
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal class RenamePreviewEngine : IVsPreviewChangesEngine, IVsTextMarkerClient
{
	private ReferenceSet references;

	private readonly string displayName;

	private readonly string oldName;

	private readonly string newName;

	private SourceFileSession session;

	public readonly ImageList Icons;

	/// <summary>
	/// The file whose text is in the preview buffer now. LoadPreview compares against it to avoid
	/// reloading.
	/// </summary>
	private string currentFile;

	private IVsTextView previewView;

	/// <summary>
	/// The marker currently shown with the highlight type (33). The one before it goes back to type
	/// 34.
	/// </summary>
	private IVsTextLineMarker activeMarker;

	/// <summary>
	/// Locations whose Marker was created for the current preview, so they can be invalidated on
	/// the next load.
	/// </summary>
	private List<ReferenceSet.ReferenceLocation> markedLocations = new List<ReferenceSet.ReferenceLocation>();

	public RenamePreviewEngine(ReferenceSet referenceSet, string displayName, string oldName, string newName, SourceFileSession session, SourceCoordinates position)
	{
		references = referenceSet;
		this.displayName = displayName;
		this.oldName = oldName;
		this.newName = newName;
		this.session = session;
		Icons = session.ServiceObject.ServiceWrapper.GetImageList();
	}

	/// <summary>
	/// Walks down while there is exactly one node and it has children. For example, one group
	/// holding one file makes that file's references the root list. A lone parent with no children
	/// yields an empty array.
	/// </summary>
	private static IPreviewItem[] CollapseSingleChildren(IPreviewItem[] items)
	{
		while (true)
		{
			if (items == null)
			{
				return null;
			}
			if (items.Length != 1 || !(items[0] is IParentItem))
			{
				break;
			}
			items = (items[0] as IParentItem).Children;
		}
		return items;
	}

	public int ApplyChanges()
	{
		try
		{
			// The counter stays raised during the edits and is lowered in finally, even if
			// ApplyRename throws.
			Interlocked.Increment(ref session.ServiceObject.SuppressChangeDrivenTags);
			references.ApplyRename(session.CodeEngine, newName);
		}
		finally
		{
			Interlocked.Decrement(ref session.ServiceObject.SuppressChangeDrivenTags);
		}
		return 0;
	}

	public int GetConfirmation(out string pbstrConfirmationText)
	{
		pbstrConfirmationText = "Rename";
		return 0;
	}

	public int GetDescription(out string pbstrDescription)
	{
		pbstrDescription = string.Format("Rename '{0}' to '{1}'", displayName, newName);
		return 0;
	}

	public int GetHelpContext(out string ppbstrText)
	{
		ppbstrText = null;
		// Returns a failure code with no help text. GetMarkerCommandInfo, GetTipText and
		// ExecMarkerCommand do the same.
		return -2147467263;
	}

	public int GetRootChangesList(out object ppListMemberItems1)
	{
		// One top-level item per group, taken from a snapshot of Groups.
		IPreviewItem[] items = references.Groups.ToArray().Select(CreateGroupItem).ToArray();
		items = CollapseSingleChildren(items);
		ppListMemberItems1 = new PreviewList(items, Icons.Handle);
		return 0;
	}

	public int GetTextViewDescription(out string pbstrText)
	{
		pbstrText = "&Preview Code Changes:";
		return 0;
	}

	public int GetTitle(out string pbstrTitle)
	{
		pbstrTitle = string.Format("Rename '{0}' to '{1}'", oldName, newName);
		return 0;
	}

	public int GetWarning(out string pbstrWarningText, out int pIwstAdditionalTextStyle)
	{
		if (references.MismatchCount != 0)
		{
			pbstrWarningText = string.Format("Found {0} references with mismatching names that will not be automatically renamed. Please review them carefully before committing the rename.", references.MismatchCount);
			// Style 2 goes with the mismatch warning and 0 with no warning.
			pIwstAdditionalTextStyle = 2;
			return 0;
		}
		pbstrWarningText = null;
		pIwstAdditionalTextStyle = 0;
		return 0;
	}

	/// <summary>
	/// Always stores the view. It reloads only when the file changes or force is true.
	/// </summary>
	internal void LoadPreview(IVsTextView view, string file, bool force = false)
	{
		previewView = view;
		if (!(currentFile != file) && !force)
		{
			return;
		}
		// Old markers are invalidated so they don't stay on text that is about to be replaced.
		foreach (ReferenceSet.ReferenceLocation location in markedLocations)
		{
			if (location.Marker != null)
			{
				location.Marker.Invalidate();
			}
			location.Marker = null;
		}
		markedLocations.Clear();
		SourceText sourceText = session.CodeEngine.GetSourceText(file);
		if (sourceText == null)
		{
			throw new Exception("Cannot fetch contents for " + file);
		}
		IVsTextLines ppBuffer = default(IVsTextLines);
		if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetBuffer(out ppBuffer)) || ppBuffer == null)
		{
			throw new Exception("Cannot get IVsTextLines for refactoring view");
		}
		int plLineCount = default(int);
		ppBuffer.GetLineCount(out plLineCount);
		int lastLineLength = default(int);
		// The last line's length gives the end coordinate, so the whole buffer is replaced by the
		// file's text.
		ppBuffer.GetLengthOfLine(plLineCount - 1, out lastLineLength);
		TextBufferUtilities.ReplaceText(ppBuffer, new SourceCoordinates(0, 0), new SourceCoordinates(plLineCount - 1, lastLineLength), sourceText.Text);
		currentFile = file;
		if (references.ReferencesByFile.TryGetValue(file, out var value))
		{
			foreach (ReferenceSet.ReferenceLocation item in value)
			{
				IVsTextLineMarker[] array = new IVsTextLineMarker[1];
				// Markers are placed on the original text before any renaming, so Mapping
				// coordinates still match. They then track the replacements made below.
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(ppBuffer.CreateLineMarker(34, item.Mapping.Line, item.Mapping.Column, item.Mapping.Line, item.Mapping.Column + item.Mapping.Length, this, array)) && array[0] != null)
				{
					item.Marker = array[0];
					markedLocations.Add(item);
				}
			}
			// Replacing from the last location back to the first keeps earlier columns valid. A
			// replacement later on a line only shifts text after it. This relies on the list being
			// sorted by Index, as ComputeMismatches leaves it.
			for (int num = value.Count - 1; num >= 0; num--)
			{
				ReferenceSet.ReferenceLocation location = value[num];
				if (location.Included && !location.Mismatched)
				{
					view.ReplaceTextOnLine(location.Mapping.Line, location.Mapping.Column, location.Mapping.Length, newName, newName.Length);
				}
			}
		}
		// Fresh markers all have type 34, so no marker is active after a load.
		activeMarker = null;
		Guid gUID = typeof(CppLanguageServiceObject).GUID;
		// Sets the preview buffer's language service ID to CppLanguageServiceObject's type GUID.
		ppBuffer.SetLanguageServiceID(ref gUID);
	}

	public int ExecMarkerCommand(IVsTextMarker pMarker, int iMarkerCommand)
	{
		return -2147467263;
	}

	public int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
	{
		return -2147467263;
	}

	public int GetTipText(IVsTextMarker pMarker, string[] pbstrText)
	{
		return -2147467263;
	}

	/// <summary>
	/// The remaining marker client callbacks do nothing or report success.
	/// </summary>
	public void MarkerInvalidated()
	{
	}

	public int OnAfterMarkerChange(IVsTextMarker pMarker)
	{
		return 0;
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

	/// <summary>
	/// A null marker, such as a location whose marker failed to be created, leaves the view
	/// untouched.
	/// </summary>
	internal void SetActiveMarker(IVsTextView view, IVsTextLineMarker marker)
	{
		if (marker == null)
		{
			return;
		}
		Microsoft.VisualStudio.TextManager.Interop.TextSpan[] array = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
		if (Microsoft.VisualStudio.ErrorHandler.Succeeded(marker.GetCurrentSpan(array)))
		{
			if (activeMarker != null)
			{
				activeMarker.SetType(34);
			}
			view.SetCaretPos(array[0].iStartLine, array[0].iStartIndex);
			// Type 33 highlights the chosen marker. The previous one goes back to 34 above.
			marker.SetType(33);
			activeMarker = marker;
		}
	}

	/// <summary>
	/// Called after ToggleCheck has already flipped Included, so the preview is brought to the new
	/// state. Nothing happens before a view has been supplied.
	/// </summary>
	internal void ApplyMarkerEdit(string file, ReferenceSet.ReferenceLocation location)
	{
		if (previewView == null)
		{
			return;
		}
		// A fresh load of another file already reflects the new Included value, so no patch is
		// needed.
		if (file != currentFile)
		{
			LoadPreview(previewView, file);
			SetActiveMarker(previewView, location.Marker);
			return;
		}
		if (location.Marker != null)
		{
			Microsoft.VisualStudio.TextManager.Interop.TextSpan[] array = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
			IVsTextLines ppBuffer = default(IVsTextLines);
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(previewView.GetBuffer(out ppBuffer)) && ppBuffer != null && Microsoft.VisualStudio.ErrorHandler.Succeeded(location.Marker.GetCurrentSpan(array)))
			{
				previewView.GetTextStream(array[0].iStartLine, array[0].iStartIndex, array[0].iEndLine, array[0].iEndIndex, out var ppszText);
				// If the location is now included, the span should still show oldName and becomes
				// newName; if it was just unchecked, newName goes back to oldName.
				string expectedText = (location.Included ? oldName : newName);
				string replacementText = (location.Included ? newName : oldName);
				if (ppszText == expectedText)
				{
					TextBufferUtilities.ReplaceText(ppBuffer, new SourceCoordinates(array[0].iStartLine, array[0].iStartIndex), new SourceCoordinates(array[0].iEndLine, array[0].iEndIndex), replacementText);
					return;
				}
			}
		}
		// Reached when there is no marker, the span can't be read, or its text isn't what was
		// expected. A forced reload rebuilds the whole preview.
		LoadPreview(previewView, file, force: true);
		SetActiveMarker(previewView, location.Marker);
	}

	private IPreviewItem CreateGroupItem(ReferenceSet.ReferenceGroup group)
	{
		return new GroupItem(this, group);
	}

	private class PreviewListBase
	{
		internal readonly IPreviewItem[] Items;

		protected readonly IntPtr ImageListHandle;

		public PreviewListBase(IPreviewItem[] items, IntPtr imageListHandle)
		{
			Items = items;
			ImageListHandle = imageListHandle;
		}

		public int GetDisplayData(uint index, VSTREEDISPLAYDATA[] displayData)
		{
			if (index >= Items.Length)
			{
				return -2147024809;
			}
			if (displayData == null || displayData.Length < 1)
			{
				return -2147467261;
			}
			// The item's image index is cast to ushort and used both when the item is selected and
			// when it isn't.
			displayData[0].Image = (displayData[0].SelectedImage = (ushort)Items[(int)index].ImageIndex);
			displayData[0].hImageList = ImageListHandle;
			displayData[0].Mask = 10u;
			KeyValuePair<int, int> highlight = Items[(int)index].HighlightSpan;
			// Only items with a nonzero highlight length, which here are references, set the
			// forced selection.
			if (highlight.Value != 0)
			{
				displayData[0].ForceSelectStart = (ushort)highlight.Key;
				displayData[0].ForceSelectLength = (ushort)highlight.Value;
				displayData[0].Mask |= 128u;
			}
			// The item's check state is shifted into bits from 12 up, next to the constant flag.
			displayData[0].State = 0x10000u | ((uint)Items[(int)index].CheckState << 12);
			return 0;
		}

		public int GetExpandable(uint index, out int expandable)
		{
			if (index >= Items.Length)
			{
				expandable = 0;
				return -2147024809;
			}
			// Only groups and files are expandable.
			expandable = ((Items[(int)index] is IParentItem) ? 1 : 0);
			return 0;
		}

		public int GetItemCount(out uint count)
		{
			count = (uint)Items.Length;
			return 0;
		}

		public int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS textOptions, out string text)
		{
			if (index >= Items.Length)
			{
				text = null;
				return -2147024809;
			}
			text = Items[(int)index].DisplayText;
			if (text != null)
			{
				// Tabs become spaces so line text shows on one row.
				text = text.Replace('\t', ' ');
			}
			return 0;
		}

		public int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE tooltipType, out string tipText)
		{
			if (index >= Items.Length)
			{
				tipText = null;
				return -2147024809;
			}
			tipText = Items[(int)index].ToolTipText;
			return 0;
		}

		public int OnClose(VSTREECLOSEACTIONS[] closeActions)
		{
			return 0;
		}

		public int OnRequestSource(uint index, object source)
		{
			if (index >= Items.Length || !(source is IVsTextView))
			{
				return -2147024809;
			}
			// Selecting an item loads its file into the supplied preview view.
			Items[(int)index].ShowInView(source as IVsTextView);
			return 0;
		}

		public int ToggleState(uint index, out uint refresh)
		{
			if (index >= Items.Length)
			{
				refresh = 0u;
				return -2147024809;
			}
			// Files and groups throw NotSupportedException here. Only reference items can be
			// toggled.
			refresh = (uint)Items[(int)index].ToggleCheck();
			return 0;
		}
	}

	private class SimplePreviewList : PreviewListBase, IVsSimplePreviewChangesList
	{
		public SimplePreviewList(IPreviewItem[] items, IntPtr imageListHandle) : base(items, imageListHandle)
		{
		}

		public int LocateExpandedList(IVsSimplePreviewChangesList listToLocate, out uint index)
		{
			if (!(listToLocate is PreviewListBase))
			{
				index = uint.MaxValue;
				return -2147024809;
			}
			// Matches when a parent's Children is the very array instance that the given list
			// holds.
			for (int i = 0; i < Items.Length; i++)
			{
				if (Items[i] is IParentItem && (Items[i] as IParentItem).Children == (listToLocate as PreviewListBase).Items)
				{
					index = (uint)i;
					return 0;
				}
			}
			index = uint.MaxValue;
			return -2147024809;
		}

		public int GetExpandedList(uint index, out int canRecurse, out IVsSimplePreviewChangesList expandedList)
		{
			if (index >= Items.Length)
			{
				canRecurse = 0;
				expandedList = null;
				return -2147024809;
			}
			if (Items[(int)index] is IParentItem)
			{
				canRecurse = 1;
				// Each expansion builds a new list over a new Children array.
				expandedList = new SimplePreviewList((Items[(int)index] as IParentItem).Children, ImageListHandle);
				return 0;
			}
			canRecurse = 0;
			expandedList = null;
			return -2147024809;
		}
	}

	private class PreviewList : PreviewListBase, IVsPreviewChangesList, IVsLiteTreeList
	{
		public PreviewList(IPreviewItem[] items, IntPtr imageListHandle) : base(items, imageListHandle)
		{
		}

		public int GetExpandedList(uint index, out int canRecurse, out IVsLiteTreeList expandedList)
		{
			if (index >= Items.Length)
			{
				canRecurse = 0;
				expandedList = null;
				return -2147024809;
			}
			if (Items[(int)index] is IParentItem)
			{
				canRecurse = 1;
				expandedList = new PreviewList((Items[(int)index] as IParentItem).Children, ImageListHandle);
				return 0;
			}
			canRecurse = 0;
			expandedList = null;
			return -2147024809;
		}

		public int GetFlags(out uint flags)
		{
			flags = 0u;
			return 0;
		}

		public int GetListChanges(ref uint count, VSTREELISTITEMCHANGE[] changes)
		{
			// Returns a failure code, and UpdateCounter reports no changes, so the tree relies on
			// ToggleState's refresh value.
			return -2147467259;
		}

		public int GetText(uint index, VSTREETEXTOPTIONS textOptions, out string text)
		{
			if (index >= Items.Length)
			{
				text = null;
				return -2147024809;
			}
			text = Items[(int)index].DisplayText;
			if (text != null)
			{
				text = text.Replace('\t', ' ');
			}
			return 0;
		}

		public int GetTipText(uint index, VSTREETOOLTIPTYPE tooltipType, out string tipText)
		{
			if (index >= Items.Length)
			{
				tipText = null;
				return -2147024809;
			}
			tipText = Items[(int)index].ToolTipText;
			return 0;
		}

		public int LocateExpandedList(IVsLiteTreeList listToLocate, out uint index)
		{
			if (!(listToLocate is PreviewListBase))
			{
				index = uint.MaxValue;
				return -2147024809;
			}
			for (int i = 0; i < Items.Length; i++)
			{
				if (Items[i] is IParentItem && (Items[i] as IParentItem).Children == (listToLocate as PreviewListBase).Items)
				{
					index = (uint)i;
					return 0;
				}
			}
			index = uint.MaxValue;
			return -2147024809;
		}

		public int UpdateCounter(out uint currentUpdate, out uint changeFlags)
		{
			currentUpdate = 0u;
			changeFlags = 0u;
			return 0;
		}
	}

	private class ReferenceItem : IPreviewItem
	{
		private RenamePreviewEngine parent;

		private ReferenceSet.ReferenceLocation location;

		private string file;

		public ReferenceItem(RenamePreviewEngine parent, ReferenceSet.ReferenceLocation location, string file)
		{
			this.parent = parent;
			this.location = location;
			this.file = file;
		}

		public string DisplayText => location.Mapping.LineText;

		public string ToolTipText => location.Mapping.LineText;

		/// <summary>
		/// Mismatched references show the warning image and others show the reference image.
		/// </summary>
		public int ImageIndex => parent.session.ServiceObject.MapCustomImageIndex(location.Mismatched ? CppLanguageServiceObject.CustomImageIndex.Warning : CppLanguageServiceObject.CustomImageIndex.Reference);

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get
			{
				if (location.Mismatched)
				{
					// Mismatched references get no checkbox state because they are never renamed.
					return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;
				}
				if (location.Included)
				{
					return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked;
				}
				return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Unchecked;
			}
		}

		public KeyValuePair<int, int> HighlightSpan => new KeyValuePair<int, int>(location.Mapping.Column, location.Mapping.Length);

		public void ShowInView(IVsTextView view)
		{
			parent.LoadPreview(view, file);
			parent.SetActiveMarker(view, location.Marker);
		}

		public _VSTREESTATECHANGEREFRESH ToggleCheck()
		{
			// Flips the flag first, because ApplyMarkerEdit reads the new value to decide which
			// way to replace text.
			location.Included = !location.Included;
			parent.ApplyMarkerEdit(file, location);
			// Asks the tree to refresh the parent and its children after the check state changes.
			return _VSTREESTATECHANGEREFRESH.TSCR_PARENTSCHILDREN;
		}
	}

	private class FileItem : IPreviewItem, IParentItem
	{
		private RenamePreviewEngine parent;

		private KeyValuePair<string, List<ReferenceSet.ReferenceLocation>> entry;

		private SymbolKind kind;

		public FileItem(RenamePreviewEngine parent, KeyValuePair<string, List<ReferenceSet.ReferenceLocation>> entry, SymbolKind kind)
		{
			this.parent = parent;
			this.entry = entry;
			this.kind = kind;
		}

		public string DisplayText => Path.GetFileName(CppLanguageServiceObject.GetPathWithCorrectCasing(entry.Key));

		public string ToolTipText => CppLanguageServiceObject.GetPathWithCorrectCasing(entry.Key);

		public int ImageIndex => parent.session.ServiceObject.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.File);

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState => __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;

		public KeyValuePair<int, int> HighlightSpan => default(KeyValuePair<int, int>);

		public void ShowInView(IVsTextView view)
		{
			parent.LoadPreview(view, entry.Key);
		}

		public _VSTREESTATECHANGEREFRESH ToggleCheck()
		{
			throw new NotSupportedException();
		}

		public IPreviewItem[] Children
		{
			get
			{
				// For constructors and destructors, mismatched locations are hidden from the tree.
				// These are the same kinds that MismatchCount leaves out.
				if (kind == SymbolKind.Constructor || kind == SymbolKind.Destructor)
				{
					return entry.Value.Where((ReferenceSet.ReferenceLocation location) => !location.Mismatched).Select(CreateReferenceItem).ToArray();
				}
				return entry.Value.ToArray().Select(CreateReferenceItem).ToArray();
			}
		}

		private ReferenceItem CreateReferenceItem(ReferenceSet.ReferenceLocation location)
		{
			return new ReferenceItem(parent, location, entry.Key);
		}
	}

	private class GroupItem : IPreviewItem, IParentItem
	{
		private RenamePreviewEngine parent;

		private ReferenceSet.ReferenceGroup group;

		public GroupItem(RenamePreviewEngine parent, ReferenceSet.ReferenceGroup group)
		{
			this.parent = parent;
			this.group = group;
		}

		public string DisplayText => group.Name;

		public string ToolTipText => null;

		/// <summary>
		/// The group's kind is mapped to a token category, and that category's number is multiplied
		/// by 6 to pick the image.
		/// </summary>
		public int ImageIndex => (int)CppCompletionSet.MapTokenCategory(group.Kind) * 6;

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState => __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;

		public KeyValuePair<int, int> HighlightSpan => default(KeyValuePair<int, int>);

		public void ShowInView(IVsTextView view)
		{
			// A group has no single file, so it shows the session's own file.
			parent.LoadPreview(view, parent.session.FilePath);
		}

		public _VSTREESTATECHANGEREFRESH ToggleCheck()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// One file node per entry in the group's case-sensitive dictionary. Entries with empty
		/// lists give files with no children.
		/// </summary>
		public IPreviewItem[] Children => group.ReferencesByFile.ToArray().Select(CreateFileItem).ToArray();

		private FileItem CreateFileItem(KeyValuePair<string, List<ReferenceSet.ReferenceLocation>> entry)
		{
			return new FileItem(parent, entry, group.Kind);
		}
	}

	private interface IParentItem
	{
		IPreviewItem[] Children { get; }
	}

	private interface IPreviewItem
	{
		string DisplayText { get; }

		string ToolTipText { get; }

		int ImageIndex { get; }

		__PREVIEWCHANGESITEMCHECKSTATE CheckState { get; }

		KeyValuePair<int, int> HighlightSpan { get; }

		void ShowInView(IVsTextView view);

		_VSTREESTATECHANGEREFRESH ToggleCheck();
	}
}
