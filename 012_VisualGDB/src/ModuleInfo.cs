/*
 * Adapts a VisualGDBExtensibility.IDebugModule to the debugger's module interfaces. Module queries
 * are answered from the wrapped object's properties, and symbol loading is forwarded to it, with
 * its exceptions turned into E_FAIL.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB.VSPackage;

class ModuleInfo : VisualGDB.ComHelperBase, IDebugModule3, IDebugModule2
{
	VisualGDBExtensibility.IDebugModule m_Module;

	public ModuleInfo(VisualGDBExtensibility.IDebugModule module)
	{
		m_Module = module;
	}

	/// <summary>
	/// Only pinfo[0] is filled. A requested field is marked in dwValidFields only when it is
	/// written, so a null Version, a zero Size or a null SymbolFilePath leave those fields unmarked
	/// even when asked for.
	/// </summary>
	public int GetInfo(enum_MODULE_INFO_FIELDS dwFields, MODULE_INFO[] pinfo)
	{
		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS) != 0)
		{
			pinfo[0].m_addrLoadAddress = m_Module.StartAddress;

			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_PREFFEREDADDRESS) != 0)
		{
			// The preferred load address is reported as the actual start address.
			pinfo[0].m_addrPreferredLoadAddress = m_Module.StartAddress;
			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_PREFFEREDADDRESS;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_NAME) != 0)
		{
			pinfo[0].m_bstrName = m_Module.ShortName;
			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_NAME;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_URL) != 0)
		{
			// The URL falls back to the short name when the full path is null or empty.
			if (!string.IsNullOrEmpty(m_Module.FullPath))
				pinfo[0].m_bstrUrl = m_Module.FullPath;
			else
				pinfo[0].m_bstrUrl = m_Module.ShortName;

			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_URL;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_VERSION) != 0 && m_Module.Version != null)
		{
			pinfo[0].m_bstrVersion = m_Module.Version;
			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_VERSION;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_SIZE) != 0 && m_Module.Size != 0)
		{
			pinfo[0].m_dwSize = (uint)m_Module.Size;
			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_SIZE;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_FLAGS) != 0)
		{
			// The symbols flag is assigned rather than OR'ed, and the 64-bit flag is then OR'ed on
			// top of it.
			if (m_Module.SymbolsLoaded)
				pinfo[0].m_dwModuleFlags = enum_MODULE_FLAGS.MODULE_FLAG_SYMBOLS;

			try
			{
				// Only a load address above the 32-bit range sets the 64-bit flag: 0x7FF600000000
				// is marked, but a module loaded below 4 GB is not. If reading StartAddress
				// throws, the flag is left off and MIF_FLAGS is still reported valid.
				if (m_Module.StartAddress > 0xFFFFFFFFUL)
					pinfo[0].m_dwModuleFlags |= enum_MODULE_FLAGS.MODULE_FLAG_64BIT;
			}
			catch { }

			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_FLAGS;
		}

		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_URLSYMBOLLOCATION) != 0 && m_Module.SymbolFilePath != null)
		{
			pinfo[0].m_bstrUrlSymbolLocation = m_Module.SymbolFilePath;
			pinfo[0].dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_URLSYMBOLLOCATION;
		}

		return VSConstants.S_OK;
	}

	public int GetSymbolInfo(enum_SYMBOL_SEARCH_INFO_FIELDS dwFields, MODULE_SYMBOL_SEARCH_INFO[] pinfo)
	{
		if ((dwFields & enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO) != 0)
		{
			// Verbose search info is returned only when the module supplies non-empty text.
			var details = m_Module.TryQueryAdditionalInformation();

			if (!string.IsNullOrEmpty(details))
			{
				pinfo[0].bstrVerboseSearchInfo = details;
				pinfo[0].dwValidFields |= (uint)enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO;
			}
		}

		return VSConstants.S_OK;
	}

	public int IsUserCode(out int pfUser)
	{
		// No user-code classification is offered; pfUser is 0 and the call returns E_NOTIMPL.
		pfUser = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int LoadSymbols()
	{
		try
		{
			m_Module.ReloadSymbols();
			return VSConstants.S_OK;
		}
		catch
		{
			return VSConstants.E_FAIL;
		}
	}

	public int ReloadSymbols_Deprecated(string pszUrlToSymbols, out string pbstrDebugMessage)
	{
		// The symbol URL argument is ignored; this behaves like LoadSymbols and returns no
		// message.
		pbstrDebugMessage = null;
		return LoadSymbols();
	}

	/// <summary>
	/// The Just My Code state is accepted and has no effect.
	/// </summary>
	public int SetJustMyCodeState(int fUpdate)
	{
		return VSConstants.S_OK;
	}
}
