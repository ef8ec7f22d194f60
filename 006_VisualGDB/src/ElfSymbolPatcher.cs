/*
 * Looks up ELF symbols by name for the string relocations of each coverage block, writes the
 * matching symbol address into the block's symbol table, and keeps only the blocks that come back
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class ElfSymbolPatcher
{
    public static ParameterBlock PatchFile(string elfFile, IEnumerable<DetachedCoverageBlock> lines)
    {

        List<DetachedCoverageBlock> results = new List<DetachedCoverageBlock>();
        using (var elf = new DwarfReader(elfFile, null, null))
        {
            Dictionary<string, SymbolEntry> functions =
                elf.ReadSymbols(ReadOptions.Default).ToOverridingDictionary(f => f.Name, null);

            foreach (var line in lines)
            {
                var newLine = FillLine(line, functions);
                // FillLine hands back a freshly constructed block when nothing matched, and only
                // blocks whose IsComplete is true reach the result.
                if (newLine.IsComplete)
                    results.Add(newLine);
            }
        }
        return new ParameterBlock { Items = results.ToArray() };
    }

    private static DetachedCoverageBlock FillLine(DetachedCoverageBlock line, Dictionary<string, SymbolEntry> functions)
    {
        DetachedCoverageBlock result = line;
        int sites = 0;

        if (line.Relocations == null)
            return new DetachedCoverageBlock();
        for (int i = 0; i < line.Relocations.Length; i++)
            if (line.Relocations[i].Kind == DetachedCoverageBlock.RelocationKind.String)
            {
                // A failed read gives a null ID, which falls back to key -1 both for the lookup
                // and for the write below.
                int? variableID = line.ReadInt32(line.Relocations[i]);
                var expr = line.Symbols?.TryGet(variableID ?? -1) ?? default(DetachedCoverageBlock.SymbolEntry);
                SymbolEntry function;
                // Symbols with no name, symbols flagged HasNoSize and symbols absent from the ELF
                // table are left untouched and not counted.
                if (expr.Name != null && !expr.HasNoSize && functions.TryGetValue(expr.Name, out function))
                {
                    line.Symbols[variableID ?? -1].Alignment = function.Address;
                    sites++;
                }
            }

        if (sites > 0)
            return result;
        return new DetachedCoverageBlock();
    }
}
