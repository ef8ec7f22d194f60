/*
 * Reads one range list from a DWARF debug section and returns its address ranges. Enumerate moves
 * the shared stream to the given offset. It then reads entries, each a kind byte followed by its
 * operands, until an end-of-list entry or the end of the stream. Base-address entries only change
 * the base that later offset pairs are added to; every other kind adds one range. Indexed kinds
 * pass the header's DataOffset plus a ULEB128 index, with the header's address size, to
 * _unitLoader.Combine, and use the result as an address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.ELFParser.DwarfConstants;

public class RangeListReader : IPagedRecordReader
{
    /// <summary>
    /// The values match the DWARF 5 range-list entry codes, read from the first byte of each entry.
    /// </summary>
    private enum RangeEntryKind
    {
        EndOfList = 0,
        BaseAddressIndex = 1,
        StartEndIndex = 2,
        StartLengthIndex = 3,
        OffsetPair = 4,
        BaseAddress = 5,
        StartEnd = 6,
        StartLength = 7,
    }

    private IHashMixer _unitLoader;

    public RangeListReader(ObjectFile.BinaryReadHelper stream, IHashMixer unitLoader)
    {
        Stream = stream;
        _unitLoader = unitLoader;
    }

    public override IEnumerable<DebugRange> Enumerate(CompilationUnit.RangeListHeader header, long offset)
    {
        List<DebugRange> result = new List<DebugRange>();

        Stream.Position = offset;

        // The base is the header's TargetAddress until a base-address entry replaces it. For
        // example, base 0x1000 with an offset pair of 0x10 and 0x20 gives the range 0x1010 to
        // 0x1020.
        ulong prefix = header.TargetAddress;
        var addrSize = header.AddressSize;
        while (!Stream.EndOfStream)
        {
            RangeEntryKind type = (RangeEntryKind)Stream.ReadByte();
            ulong start, end;
            switch (type)
            {
                case RangeEntryKind.EndOfList:
                    return result;
                case RangeEntryKind.BaseAddressIndex:
                    prefix = _unitLoader.Combine(header.DataOffset + Stream.ReadULEB128(), addrSize);
                    continue;
                case RangeEntryKind.StartEndIndex:
                    start = _unitLoader.Combine(header.DataOffset + Stream.ReadULEB128(), addrSize);
                    end = _unitLoader.Combine(header.DataOffset + Stream.ReadULEB128(), addrSize);
                    break;
                case RangeEntryKind.StartLengthIndex:
                    start = _unitLoader.Combine(header.DataOffset + Stream.ReadULEB128(), addrSize);
                    end = start + Stream.ReadULEB128();
                    break;
                case RangeEntryKind.OffsetPair:
                    start = prefix + Stream.ReadULEB128();
                    end = prefix + Stream.ReadULEB128();
                    break;

                case RangeEntryKind.BaseAddress:
                    prefix = Stream.ReadAddress(addrSize);
                    continue;
                case RangeEntryKind.StartEnd:
                    start = Stream.ReadAddress(addrSize);
                    end = Stream.ReadAddress(addrSize);
                    break;
                case RangeEntryKind.StartLength:
                    start = Stream.ReadAddress(addrSize);
                    end = start + Stream.ReadULEB128();
                    break;
                default:
                    throw new Exception("Unsupported range list entry type: " + type);
            }
            result.Add(new DebugRange(start, end));
        }

        // A list that runs to the end of the stream without an end-of-list entry returns the
        // ranges read so far.
        return result;
    }
}
