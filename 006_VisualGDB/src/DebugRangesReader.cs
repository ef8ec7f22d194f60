/*
 * Reads one DWARF range list from the stream at an offset into absolute address pairs: entries are
 * read one at a time into one buffer, selection entries change the base, and a zero pair or end of
 * stream stops the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.ELFParser.DwarfConstants;

public class DebugRangesReader : IPagedRecordReader
{
    public DebugRangesReader(ObjectFile.BinaryReadHelper stream)
    {
        Stream = stream;
    }
    public override IEnumerable<DebugRange> Enumerate(CompilationUnit.RangeListHeader header, long offset)
    {
        List<DebugRange> result = new List<DebugRange>();

        // Addresses wider than 4 bytes mean 16-byte entries, otherwise 8-byte ones.
        var entrySize = DebugRange.GetEntrySize(header.AddressSize > 4);

        var data = new byte[entrySize];

        Stream.Position = offset;

        // Pairs are relative to the unit's base address until a base address selection entry
        // replaces it. Example: base 0x8000 and pair 0x10-0x20 give 0x8010-0x8020.
        ulong prefix = header.TargetAddress;

        while (!Stream.EndOfStream)
        {
            // A partial entry at the end of the stream throws rather than ending the list.
            if (Stream.Read(data, 0, data.Length) != data.Length)
                throw new Exception("Failed to read ranges stream at offset " + Stream.Position);

            // The buffer holds only this entry, so it is parsed at index 0.
            DebugRange entry = new DebugRange(data, 0, entrySize);
            if (entry.BaseAddressSelect)
                prefix = entry.End;
            else if (entry.IsTerminatedEntry)
                break;
            else
            {
                entry.Start += prefix;
                entry.End += prefix;
                result.Add(entry);
            }
        }

        return result.ToArray();
    }
}
