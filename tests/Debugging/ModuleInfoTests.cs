/*
 * ModuleInfo is fed a fake IDebugModule whose property reads come from a Module's fields. The
 * tests check what ModuleInfo copies into the module window's MODULE_INFO and symbol-search
 * structures. Unknown values stay out of the valid-field mask, and the mask names only fields that
 * were asked for. Symbol loading goes to the module's ReloadSymbols, and a failure becomes an
 * error code.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDBExtensibility;
using Xunit;

namespace Core.Tests.Debugging
{
	public class ModuleInfoTests
	{
		class Module
		{
			public string ShortName = "libc.so.6", FullPath = "/lib/libc.so.6", Version = "2.36", SymbolFilePath = "/usr/lib/debug/libc.so.6.debug", Details;
			public ulong StartAddress = 0x7f0000001000, Size = 0x1000;
			public bool SymbolsLoaded = true, ReloadFails;
			public int Reloads;

			public IDebugModule Create() => FakeObject<IDebugModule>.Create((m, a) =>
			{
				// Counting reloads shows that both load entry points reach the module; ReloadFails
				// makes later calls throw.
				if (m == "ReloadSymbols") { Reloads++; if (ReloadFails) throw new Exception("no symbols"); return null; }
				if (m == "TryQueryAdditionalInformation") return Details;
				// Any other member is a property getter named "get_" plus the property, so
				// dropping four characters gives the field of the same name. A field Module lacks
				// makes GetField return null and the read throw.
				return GetType().GetField(m.Substring(4)).GetValue(this);
			});
		}

		const enum_MODULE_INFO_FIELDS All = enum_MODULE_INFO_FIELDS.MIF_ALLFIELDS;

		static MODULE_INFO Info(Module module, enum_MODULE_INFO_FIELDS fields = All)
		{
			var info = new MODULE_INFO[1];
			// GetInfo must return 0 and fill the single array element.
			Assert.Equal(0, new ModuleInfo(module.Create()).GetInfo(fields, info));
			return info[0];
		}

		[Fact]
		public void ModuleWindowGetsTheModulesDetails()
		{
			var info = Info(new Module());
			Assert.Equal("libc.so.6", info.m_bstrName);
			Assert.Equal("/lib/libc.so.6", info.m_bstrUrl);
			Assert.Equal("2.36", info.m_bstrVersion);
			Assert.Equal(0x7f0000001000UL, info.m_addrLoadAddress);
			Assert.Equal(0x7f0000001000UL, info.m_addrPreferredLoadAddress);
			Assert.Equal(0x1000u, info.m_dwSize);
			// The 64-bit flag follows from the load address 0x7f0000001000, which does not fit in
			// 32 bits; the symbols flag follows SymbolsLoaded.
			Assert.Equal(enum_MODULE_FLAGS.MODULE_FLAG_SYMBOLS | enum_MODULE_FLAGS.MODULE_FLAG_64BIT, info.m_dwModuleFlags);
			Assert.Equal("/usr/lib/debug/libc.so.6.debug", info.m_bstrUrlSymbolLocation);
			// Preferred and actual load address both come from the start address, and no bits
			// beyond these eight are set.
			Assert.Equal(enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS | enum_MODULE_INFO_FIELDS.MIF_PREFFEREDADDRESS | enum_MODULE_INFO_FIELDS.MIF_NAME | enum_MODULE_INFO_FIELDS.MIF_URL
				| enum_MODULE_INFO_FIELDS.MIF_VERSION | enum_MODULE_INFO_FIELDS.MIF_SIZE | enum_MODULE_INFO_FIELDS.MIF_FLAGS | enum_MODULE_INFO_FIELDS.MIF_URLSYMBOLLOCATION, info.dwValidFields);
		}

		[Fact]
		public void UnknownDetailsAreLeftOutAndOnlyAskedFieldsFilled()
		{
			// An empty path, a null version, a zero size and a null symbol path each drop their
			// field, and the url falls back to ShortName.
			var info = Info(new Module { FullPath = "", Version = null, Size = 0, SymbolFilePath = null, SymbolsLoaded = false, StartAddress = 0x8000 });
			Assert.Equal("libc.so.6", info.m_bstrUrl);
			// No symbols and a 32-bit address give no flags, yet MIF_FLAGS stays valid.
			Assert.Equal((enum_MODULE_FLAGS)0, info.m_dwModuleFlags);
			Assert.Equal(enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS | enum_MODULE_INFO_FIELDS.MIF_PREFFEREDADDRESS | enum_MODULE_INFO_FIELDS.MIF_NAME | enum_MODULE_INFO_FIELDS.MIF_URL
				| enum_MODULE_INFO_FIELDS.MIF_FLAGS, info.dwValidFields);

			info = Info(new Module(), enum_MODULE_INFO_FIELDS.MIF_NAME);
			Assert.Equal(enum_MODULE_INFO_FIELDS.MIF_NAME, info.dwValidFields);
			// Fields not asked for keep their defaults.
			Assert.Null(info.m_bstrUrl);
		}

		[Fact]
		public void SymbolLoadingAndSearchInfoGoToTheModule()
		{
			var module = new Module { Details = "Symbols read from /usr/lib/debug" };
			var info = new ModuleInfo(module.Create());
			Assert.Equal(0, info.LoadSymbols());
			// The deprecated reload ignores its path and also reaches ReloadSymbols, so the count
			// is 2.
			Assert.Equal(0, info.ReloadSymbols_Deprecated("ignored", out _));
			Assert.Equal(2, module.Reloads);
			module.ReloadFails = true;
			// A throwing reload turns into the generic E_FAIL HRESULT.
			Assert.Equal(unchecked((int)0x80004005), info.LoadSymbols());

			var search = new MODULE_SYMBOL_SEARCH_INFO[1];
			info.GetSymbolInfo(enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO, search);
			Assert.Equal("Symbols read from /usr/lib/debug", search[0].bstrVerboseSearchInfo);
			Assert.Equal((uint)enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO, search[0].dwValidFields);

			module.Details = "";
			search = new MODULE_SYMBOL_SEARCH_INFO[1];
			info.GetSymbolInfo(enum_SYMBOL_SEARCH_INFO_FIELDS.SSIF_VERBOSE_SEARCH_INFO, search);
			// An empty detail string leaves the verbose info unmarked.
			Assert.Equal(0u, search[0].dwValidFields);
		}
	}
}
