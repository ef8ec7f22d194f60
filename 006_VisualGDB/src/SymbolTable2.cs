using System;
using System.Collections.Generic;
using System.Linq;
using LanlaLix;

/// <summary>
/// Finds the function an address belongs to from the symbol table of an ELF file (profiled
/// programs): function symbols are sorted by address and an address resolves to the one that
/// contains it, or, for symbols without a size, to the nearest one below it.
/// </summary>
public class SymbolTable2 : IAddressResolver
{
	/// <summary>ELF symbol type of functions (STT_FUNC).</summary>
	const int FunctionSymbolType = 2;

	readonly SymbolEntry[] _Functions;

	public SymbolTable2(string path, ReadOptions options)
	{
		using (var file = new ObjectFile(path, ObjectFile.LoadOptions.Streamed, null))
		{
			_Functions = file.ReadSymbols(options)
				.Where(s => (int)s.Kind == FunctionSymbolType && !string.IsNullOrEmpty(s.Name))
				.OrderBy(s => s.Address)
				.ToArray();
		}
		IsLoaded = true;
	}

	public bool IsLoaded { get; private set; }

	public AddressInfo ResolveAddress(ulong address)
	{
		AddressInfo result = new AddressInfo { Address = address };

		int lo = 0, hi = _Functions.Length - 1, found = -1;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2;
			if (_Functions[mid].Address <= address)
			{
				found = mid;
				lo = mid + 1;
			}
			else
				hi = mid - 1;
		}

		if (found != -1)
		{
			SymbolEntry symbol = _Functions[found];
			if (symbol.Size == 0 || address < symbol.Address + symbol.Size)
			{
				result.FunctionName = symbol.Name;
				result.FunctionAddr = symbol.Address;
			}
		}
		return result;
	}
}
