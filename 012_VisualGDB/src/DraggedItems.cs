using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

/// <summary>
/// Project tree items being dragged or pasted: the items that the data object names by project
/// reference (Entries: each item's hierarchy and item ID), and, once the target resolved them, the
/// items themselves (Items).
/// </summary>
public class DraggedItems
{
	/// <summary>One dragged item: its hierarchy (Hierarchy) and its item ID in it (ItemId).</summary>
	public struct Entry
	{
		public object Hierarchy;
		public uint ItemId;
	}

	/// <summary>The dragged items; null when the data object holds no project items.</summary>
	public List<Entry> Entries;

	/// <summary>The dragged items that are items of this add-in's projects; set by the drop target.</summary>
	public IDraggableItem[] Items;

	/// <summary>Reads the project references of a data object and asks the solution which items they name.</summary>
	public static DraggedItems FromDataObject(IDataObject data, IVsSolution solution)
	{
		var result = new DraggedItems();
		if (data == null || solution == null)
			return result;

		var format = new FORMATETC[] { new FORMATETC { cfFormat = OleClipboard.GetFormatId(ProjectClipboardFormat.e), dwAspect = (uint)DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = (uint)TYMED.TYMED_HGLOBAL } };
		if (data.QueryGetData(format) != VSConstants.S_OK)
			return result;

		var medium = new STGMEDIUM[1];
		data.GetData(format, medium);
		IntPtr block = medium[0].unionmember;
		if (block == IntPtr.Zero)
			return result;

		try
		{
			// DROPFILES: the list starts at the offset in its first field; wide characters.
			int offset = Marshal.ReadInt32(block, 0);
			bool wide = Marshal.ReadInt32(block, 16) != 0;
			var entries = new List<Entry>();
			foreach (string projref in ReadList(block + offset, wide))
			{
				var reason = new VSUPDATEPROJREFREASON[1];
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(solution.GetItemOfProjref(projref, out IVsHierarchy hierarchy, out uint itemId, out string updated, reason)) && hierarchy != null)
					entries.Add(new Entry { Hierarchy = hierarchy, ItemId = itemId });
			}
			result.Entries = entries;
		}
		finally
		{
			Marshal.FreeHGlobal(block);
		}
		return result;
	}

	static IEnumerable<string> ReadList(IntPtr start, bool wide)
	{
		var list = new List<string>();
		int charSize = wide ? 2 : 1;
		for (int pos = 0; ; )
		{
			var sb = new StringBuilder();
			while (true)
			{
				int c = wide ? Marshal.ReadInt16(start, pos) : Marshal.ReadByte(start, pos);
				pos += charSize;
				if (c == 0)
					break;
				sb.Append((char)c);
			}
			if (sb.Length == 0)
				break;
			list.Add(sb.ToString());
		}
		return list;
	}
}
