/*
 * Exposes target memory to the debugger's memory views, with a CodePathResolver doing the reads
 * and writes at the address held by a DebugMemoryContext. Depending on a saved yes/no/ask setting,
 * ReadAt may first close the active memory window and open an advanced one instead; the read then
 * returns E_FAIL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using VisualGDB.VSPackage;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

class MemoryBytes : VisualGDB.ComHelperBase, IDebugMemoryBytes2
{
	readonly CodePathResolver m_Resolver;

	public MemoryBytes(CodePathResolver resolver)
	{
		this.m_Resolver = resolver;
	}

	public int GetSize(out ulong pqwSize)
	{
		int pointerSize = m_Resolver.GetPointerSize();
		
		// The size is the highest address for the pointer width. An 8-byte pointer uses
		// ulong.MaxValue directly, because C# masks a shift count of 64 to 0. A 4-byte pointer
		// gives (1 << 32) - 1 = 0xFFFFFFFF.
		if (pointerSize == 8)
			pqwSize = ulong.MaxValue;
		else
			pqwSize = (1UL << (pointerSize * 8)) - 1;

		return VSConstants.S_OK;
	}

	public int ReadAt(IDebugMemoryContext2 pStartContext, uint dwCount, [Out] byte[] rgbMemory, out uint pdwRead, ref uint pdwUnreadable)
	{
		pdwRead = 0;

		// The window check runs unless the setting is No. Exceptions inside it are swallowed and
		// the normal read goes ahead.
		if (ServiceLocator.Instance.GetSettings().Common.Debug.ShowAdvancedMemoryWindows != VisualGDBSettings.YesNoAsk.No)
		{
			try
			{
				EnvDTE.Window activeMemory = VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.GetActiveMemoryWindow();
				
				if (activeMemory != null)
				{
					if (ServiceLocator.RememberYesNoAnswer(ref ServiceLocator.Instance.GetSettings().Common.Debug.ShowAdvancedMemoryWindows, "Do you want to show the advanced VisualKernel memory window instead of the regular memory window?"))
					{
						// The caption text before the first space is parsed as the window number.
						// If parsing fails, id stays 0, Math.Max raises it to 1 and the index
						// becomes 0. A caption starting "3 " gives index 2.
						string caption = AddressParser.StringBefore(activeMemory.Caption, ' ', null);
						int id;
						int.TryParse(caption, out id);
						activeMemory.Close(EnvDTE.vsSaveChanges.vsSaveChangesNo);
						ServiceLocator.Instance.GetDebugInterface()?.ShowAdvancedMemoryWindow(Math.Max(id, 1) - 1);
						return VSConstants.E_FAIL;
					}
				}

				DebugEventsBase events = ServiceLocator.Instance.GetDebugEvents();

				// The read also fails while GetBreakInsteadOfContinue reports an Answer of true.
				if (events != null && events.GetBreakInsteadOfContinue()?.Answer == true)
					return VSConstants.E_FAIL;
			}
			catch { }
		}

		var code = pStartContext as DebugMemoryContext;
		
		if (code == null)
			return VSConstants.E_FAIL;

		MemoryChunk result = m_Resolver.ReadMemory(code.Address, (int)dwCount);

		if (result.bytes == null)
		{
			// With no bytes returned, effectiveAddress shows how far the read got. A start of
			// 0x1000 and an effective address of 0x1010 report 16 unreadable bytes; a non-positive
			// distance marks the whole request unreadable.
			int bytesRead = (int)(result.effectiveAddress - code.Address);
			pdwRead = 0;
			
			if (bytesRead > 0)
				pdwUnreadable = (uint)bytesRead;
			else
				pdwUnreadable = dwCount;
		}
		else
		{
			// The read count is capped at dwCount, and the rest of the request is reported as
			// unreadable.
			pdwRead = Math.Min(dwCount, (uint)result.bytes.Length);
			result.bytes.CopyTo(rgbMemory, 0);
			pdwUnreadable = dwCount - pdwRead;						
		}

		return VSConstants.S_OK;
	}

	public int WriteAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory)
	{
		var code = pStartContext as DebugMemoryContext;

		if (code == null)
			return VSConstants.E_FAIL;

		try
		{
			// Only the first dwCount bytes are written, or fewer if the buffer is shorter.
			if (dwCount != rgbMemory.Length)
				rgbMemory = rgbMemory.Take((int)dwCount).ToArray();

			m_Resolver.WriteMemory(code.Address, rgbMemory);
			return VSConstants.S_OK;
		}
		catch
		{
			return VSConstants.E_FAIL;
		}
	}
}
