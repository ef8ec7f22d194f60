using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;

/// <summary>
/// The data of project tree items that are dragged, cut or copied: one global memory block per
/// clipboard format, handed to the IDE through the OLE data object interface. The items'
/// project references are stored as a DROPFILES list, as the IDE's project trees exchange them.
/// </summary>
public class ProjectItemsDataObject : IDataObject, IDisposable
{
	const int DV_E_FORMATETC = unchecked((int)0x80040064);
	const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
	const int DATA_S_SAMEFORMATETC = 0x00040130;

	readonly Dictionary<ushort, IntPtr> m_Data = new Dictionary<ushort, IntPtr>();

	/// <summary>
	/// Adds the text in the format. asFileList stores it as a DROPFILES block: the text must
	/// then be a list of '\0'-terminated entries.
	/// </summary>
	public void AddText(ProjectClipboardFormat format, StringBuilder text, bool asFileList)
	{
		ushort id = OleClipboard.GetFormatId(format);
		byte[] chars = Encoding.Unicode.GetBytes(text.ToString() + "\0");
		int header = asFileList ? 20 : 0;
		IntPtr block = Marshal.AllocHGlobal(header + chars.Length + (asFileList ? 2 : 0));
		if (asFileList)
		{
			// DROPFILES: offset of the list, drop point (x, y), non-client flag, wide characters.
			Marshal.WriteInt32(block, 0, header);
			Marshal.WriteInt32(block, 4, 0);
			Marshal.WriteInt32(block, 8, 0);
			Marshal.WriteInt32(block, 12, 0);
			Marshal.WriteInt32(block, 16, 1);
		}
		Marshal.Copy(chars, 0, block + header, chars.Length);
		if (asFileList)
			Marshal.WriteInt16(block, header + chars.Length, 0);

		if (m_Data.TryGetValue(id, out IntPtr old))
			Marshal.FreeHGlobal(old);
		m_Data[id] = block;
	}

	bool Find(FORMATETC[] format, out IntPtr block)
	{
		block = IntPtr.Zero;
		if (format == null || format.Length == 0 || (format[0].tymed & (uint)TYMED.TYMED_HGLOBAL) == 0)
			return false;
		return m_Data.TryGetValue(format[0].cfFormat, out block);
	}

	public void GetData(FORMATETC[] pformatetcIn, STGMEDIUM[] pRemoteMedium)
	{
		if (!Find(pformatetcIn, out IntPtr block))
			Marshal.ThrowExceptionForHR(DV_E_FORMATETC);

		// The receiver frees what it gets, so it gets a copy.
		int size = (int)GlobalSize(block);
		IntPtr copy = Marshal.AllocHGlobal(size);
		byte[] bytes = new byte[size];
		Marshal.Copy(block, bytes, 0, size);
		Marshal.Copy(bytes, 0, copy, size);
		pRemoteMedium[0].tymed = (uint)TYMED.TYMED_HGLOBAL;
		pRemoteMedium[0].unionmember = copy;
		pRemoteMedium[0].pUnkForRelease = null;
	}

	public void GetDataHere(FORMATETC[] pFormatetc, STGMEDIUM[] pRemoteMedium)
	{
		Marshal.ThrowExceptionForHR(VSConstants.E_NOTIMPL);
	}

	public int QueryGetData(FORMATETC[] pFormatetc)
	{
		return Find(pFormatetc, out _) ? VSConstants.S_OK : DV_E_FORMATETC;
	}

	public int GetCanonicalFormatEtc(FORMATETC[] pformatectIn, FORMATETC[] pformatetcOut)
	{
		return DATA_S_SAMEFORMATETC;
	}

	public void SetData(FORMATETC[] pFormatetc, STGMEDIUM[] pmedium, int fRelease)
	{
		Marshal.ThrowExceptionForHR(VSConstants.E_NOTIMPL);
	}

	public int EnumFormatEtc(uint dwDirection, out IEnumFORMATETC ppenumFormatEtc)
	{
		var formats = new List<FORMATETC>();
		foreach (ushort id in m_Data.Keys)
			formats.Add(new FORMATETC { cfFormat = id, dwAspect = (uint)DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = (uint)TYMED.TYMED_HGLOBAL });
		ppenumFormatEtc = new FormatEnumerator(formats.ToArray(), 0);
		return VSConstants.S_OK;
	}

	public int DAdvise(FORMATETC[] pFormatetc, uint ADVF, IAdviseSink pAdvSink, out uint pdwConnection)
	{
		pdwConnection = 0;
		return OLE_E_ADVISENOTSUPPORTED;
	}

	public void DUnadvise(uint dwConnection)
	{
		Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);
	}

	public int EnumDAdvise(out IEnumSTATDATA ppenumAdvise)
	{
		ppenumAdvise = null;
		return OLE_E_ADVISENOTSUPPORTED;
	}

	public void Dispose()
	{
		foreach (var block in m_Data.Values)
			Marshal.FreeHGlobal(block);
		m_Data.Clear();
	}

	[DllImport("kernel32.dll")]
	static extern UIntPtr GlobalSize(IntPtr hMem);

	class FormatEnumerator : IEnumFORMATETC
	{
		readonly FORMATETC[] m_Formats;
		int m_Position;

		public FormatEnumerator(FORMATETC[] formats, int position)
		{
			m_Formats = formats;
			m_Position = position;
		}

		public int Next(uint celt, FORMATETC[] rgelt, uint[] pceltFetched)
		{
			uint fetched = 0;
			while (fetched < celt && m_Position < m_Formats.Length)
				rgelt[fetched++] = m_Formats[m_Position++];
			if (pceltFetched != null && pceltFetched.Length > 0)
				pceltFetched[0] = fetched;
			return fetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		public int Skip(uint celt)
		{
			m_Position = (int)Math.Min(m_Formats.Length, m_Position + celt);
			return m_Position < m_Formats.Length ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		public int Reset()
		{
			m_Position = 0;
			return VSConstants.S_OK;
		}

		public void Clone(out IEnumFORMATETC ppenum)
		{
			ppenum = new FormatEnumerator(m_Formats, m_Position);
		}
	}
}
