/*
 * Matches sections of a relocatable kernel ELF file to live kernel symbols to find where each
 * section was loaded. BuildRelocatableInfo records, for each section, one symbol name and that
 * symbol's offset inside the section. CreateAddressFixups later looks the same names up in a
 * SymbolTable and subtracts the offsets to get each section's actual address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.LinuxKernel;

class RelocatableKernelInfoBuilder
{
	public static RelocatableKernelInfo BuildRelocatableInfo(string elfPath, SymbolTable symbolList)
	{
		using (var elf = new ObjectFile(elfPath, null, null))
		{
			var sections = elf.Sections.Select(s => new SectionSymbolBinding { Symbol = s }).ToArray();
			// rel.Visibility is used as a section index. Out-of-range indexes, sections already
			// bound and names containing a dot are skipped, so each section keeps only its first
			// qualifying symbol, which must appear in symbolList with a nonzero address.
			foreach (var rel in ReadSymbolTable(elf, ReadOptions.Default))
			{
				if (rel.Visibility < 0 || rel.Visibility >= sections.Length)
					continue;
				var section = sections[rel.Visibility];
				if (section.Section != null || rel.Name.Contains("."))
					continue;
				var sym = symbolList?.Find(rel.Name) ?? default(SymbolTable.SymbolInfo2);
				if (sym.Name == null || sym.Address == 0)
					continue;
				section.Section = new RelocatableKernelInfo.Section
				{
					Name = section.Symbol.Name,
					DefaultAddress = section.Symbol.Address,
					Symbol = sym.Name,
					SymbolOffsetInSection = rel.Address - section.Symbol.Address,
				};
			}
			return new RelocatableKernelInfo
			{
				Sections = sections.Select(s => s.Section).Where(a => a != null).ToList()
			};
		}

	}

	static List<SymbolEntry> ReadSymbolTable(ObjectFile elf, ReadOptions flags)
	{
		byte[] symbols = elf.LoadSection(elf.FindSection(".symtab"));
		byte[] symbolNames = elf.LoadSection(elf.FindSection(".strtab"));

		return DwarfReader.ReadSymbolEntries(symbols, symbolNames, elf.Header, flags);
	}

	public class SectionSymbolBinding
	{
		public RelocatableKernelInfo.Section Section;
		public ObjectFile.ElfEncoding Symbol;
	}

	public struct AddressFixup
	{
		public string SectionName;
		public ulong Address;
		public ulong DefaultAddress;

		public ulong Delta { get { return Address - DefaultAddress; } }

		public override string ToString()
		{
			return string.Format("{0} at 0x{1:x8}", SectionName, Address);
		}

		public NamedAddress ToRelocation()
		{
			return new NamedAddress(SectionName, Address);
		}
	}

	public static AddressFixup[] CreateAddressFixups(RelocatableKernelInfo info, SymbolTable symbolList)
	{
		List<AddressFixup> result = new List<AddressFixup>();
		bool hasRealMatches = false;

		if (info == null)
			return null;

		foreach (var sect in info.Sections)
		{
			SymbolTable.SymbolInfo2 sym = symbolList?.Find(sect.Symbol) ?? default(SymbolTable.SymbolInfo2);
			if (sym.Name == null)
				continue;

			// Example: a symbol at offset 0x40 in its section that is found live at
			// 0xffffffffc0001040 places the section at 0xffffffffc0001000.
			AddressFixup msr = new AddressFixup
			{
				SectionName = sect.Name,
				Address = sym.Address - sect.SymbolOffsetInSection,
				DefaultAddress = sect.DefaultAddress
			};

			if (msr.Address != msr.DefaultAddress)
				hasRealMatches = true;

			result.Add(msr);
		}

		// Null is returned, not an array, when nothing matched or every address equals its
		// default, including when symbolList is null.
		if (!hasRealMatches)
			return null;

		return result.ToArray();
	}
}
