/*
 * Builds the list of function symbols in an ELF file, each with a hookability verdict and a
 * selection state for display. LoadHookableSymbols first indexes the debug info so it can find
 * declaring files. It then reads the symbol table and gives each function a status from
 * entry-point, reserved-name and Thumb-bit checks. Relocation sections then promote any function
 * still marked as lacking relocations to Hookable when a relocation references it. The list is
 * sorted by demangled name and the optional filter preselects hookable entries; Selected raises
 * PropertyChanged so bound views update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaLix.Logic
{
	public class PotentiallyHookableSymbol : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _Selected;

        public string DeclaringFile;

        void OnPropertyChanged(string name)
        {
            var h = PropertyChanged;
            if (h != null)
                h(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        }
        public string Name { get; set; }
        public UInt64 Address { get; set; }
        public HookabilityStatus Hookability { get; set; }
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                _Selected = value;
                OnPropertyChanged("Selected");
            }
        }

        public string UserFriendlyName { get; set; }

        /// <summary>
        /// Hookable and UnhookableNonThumb both fall to the default and show an empty string.
        /// </summary>
        public string HookabilityString
        {
            get
            {
                switch (Hookability)
                {
                    case HookabilityStatus.UnhookableEntryPoint: return "entry point";
                    case HookabilityStatus.UnhookableReservedName: return "profiler infrastructure";
                    case HookabilityStatus.UnhookableNoRelocations: return "no relocations found";
                    default: return "";
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public static List<PotentiallyHookableSymbol> LoadHookableSymbols(string elfFilePath, FunctionFilter filter, NonInstrumentableFunctionCollection nonInstrumentableFunctions)
        {
			// May yield null; names then stay as they appear in the symbol table.
			var demangleExternalProcess = NameDemangler.Create();

            DwarfReader.SymbolIndex symbolIndex;
            // The reader is disposed once the index is built; only the index is used afterwards.
            using (DwarfReader reader = new DwarfReader(elfFilePath, (ObjectFile.LoadOptions)null, (NamedAddress[])null))
            {
                symbolIndex = reader.CreateSymbolIndex();
            }

            ElfFile parser = new ElfFile(elfFilePath, null);
            Dictionary<int, PotentiallyHookableSymbol> globalSymIndexToSym = new Dictionary<int, PotentiallyHookableSymbol>();

            //first collect all symbols
            foreach (SymbolEntry sym in parser.ReadSymbols(ReadOptions.Default.WithoutArmBit()))
            {
                // Starting status; it becomes Hookable only if a relocation later references the
                // symbol and no check below overrides it.
                HookabilityStatus hookability = HookabilityStatus.UnhookableNoRelocations;

                // Symbols of any other kind are skipped and never appear in the result.
                if (sym.Kind == HttpStatusCode.Function)
                {
                    // The checks run in order, so an entry point reports as such even if its name
                    // is reserved or its address is even. An even address, with the low bit clear,
                    // counts as non-Thumb.
                    if (sym.Address == parser.Header.EntryPoint)
                        hookability = HookabilityStatus.UnhookableEntryPoint;
                    else if (!nonInstrumentableFunctions.IsFunctionInstrumentable(sym.Name, null))
                        hookability = HookabilityStatus.UnhookableReservedName;
                    else if ((sym.Address & 0x1UL) == 0)
                        hookability = HookabilityStatus.UnhookableNonThumb;

                    PotentiallyHookableSymbol s = new PotentiallyHookableSymbol() { Name = sym.Name, Address = sym.Address, Hookability = hookability };
                    SourceLocation2 rr;
                    if (symbolIndex.TryFind(sym, out rr, true))
                        s.DeclaringFile = rr.FileName;

                    if (string.IsNullOrEmpty(s.Name))
                        s.UserFriendlyName = "??";
                    else
                        s.UserFriendlyName = demangleExternalProcess?.Demangle(s.Name) ?? s.Name;
                    // Keyed by symbol table index because relocations refer to symbols by that
                    // index.
                    globalSymIndexToSym[sym.Index] = s;
                }
            }

            //now update by extra info from the reloc tables
            foreach (ElfFile.ElfSection reloc in parser.Sections)
                if (reloc.Header.Type == 9u || reloc.Header.Type == 4u)
                    foreach (ElfRelocation reloff in parser.ReadRelocations(reloc.Index, reloc.Header.Type))
                    {
                        PotentiallyHookableSymbol sss;
                        // Sections of type 4 and 9 are RELA and REL in the ELF standard. Only the
                        // NoRelocations status changes, so entry points, reserved names and
                        // non-Thumb functions stay unhookable.
                        if (globalSymIndexToSym.TryGetValue(reloff.SymbolIndex, out sss) && sss.Hookability == HookabilityStatus.UnhookableNoRelocations)
                            sss.Hookability = HookabilityStatus.Hookable;
                    }
            var list = globalSymIndexToSym.Values.ToList();
            // Every entry has a non-null friendly name here, either "??", the demangled name or
            // the raw name.
            list.Sort((a, b) => a.UserFriendlyName.CompareTo(b.UserFriendlyName));
            // Only Hookable symbols are evaluated; all others keep Selected false.
            if (filter != null)
                foreach (var s in list)
                    if (s.Hookability == HookabilityStatus.Hookable)
                        s.Selected = filter.EvaluateFilterFor(s.Name);

            return list;
        }
    }
}
