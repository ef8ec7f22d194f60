using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.ELFParser.DwarfConstants;

/// <summary>
/// Reads pre-DWARF5 .debug_ranges lists made of fixed-size start/end pairs, 8 or 16 bytes depending
/// on address size.
/// </summary>
public class DebugRangesReader : IPagedRecordReader
{
    public DebugRangesReader(ObjectFile.BinaryReadHelper stream)
    {
        Stream = stream;
    }
    public override IEnumerable<DebugRange> Enumerate(CompilationUnit.RangeListHeader header, long offset)
    {
        List<DebugRange> result = new List<DebugRange>();

        var entrySize = DebugRange.GetEntrySize(header.AddressSize > 4);

        var data = new byte[entrySize];

        Stream.Position = offset;

        // A base address selection entry replaces this base, and it is added to every later pair.
        // Example: base 0x8000 and pair 0x10-0x20 give 0x8010-0x8020.
        ulong prefix = 0;

        // A short read throws rather than returning a partial list, and running out of data
        // without a terminator returns what has been read.
        while (!Stream.EndOfStream)
        {
            if (Stream.Read(data, 0, data.Length) != data.Length)
                throw new Exception("Failed to read ranges stream at offset " + Stream.Position);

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

/// <summary>
/// Reads DWARF5 .debug_rnglists entries, each a one-byte kind followed by operands.
/// </summary>
public class RangeListReader : IPagedRecordReader
{
    /// <summary>
    /// The values match the DW_RLE_* entry kinds, so they must not be renumbered.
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

        // Offset pairs are relative to this base, which starts at the unit's address until a base
        // address entry replaces it.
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
                    // The index forms add the ULEB index to the header's DataOffset and pass that
                    // to Combine together with the address size.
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

        return result;
    }
}

/// <summary>
/// Reads pre-DWARF5 .debug_loc lists. Each entry is a start/end address pair followed by a 2-byte
/// length and that many bytes of expression.
/// </summary>
public class LocationListReader : ISampleReader
{

    int _addrSize;
    ulong _startPC;

    internal LocationListReader(ObjectFile.BinaryReadHelper stream, int addrSize)
    {
        // The base-address-selection marker is the all-ones address for the target size, so for a
        // 4-byte size it is 0xFFFFFFFF.
        _startPC = ulong.MaxValue;
        Stream = stream;
        _addrSize = addrSize;
        if (addrSize < 8)
            _startPC = (1UL << (addrSize * 8)) - 1;
    }
    public override LocationListEntry[] ReadSamples(long offset, ulong startPC, bool readPrograms)
    {
        if (Stream == null || offset < 0)
            return null;
        List<LocationListEntry> result = new List<LocationListEntry>();
        Stream.Position = offset;
        while (!Stream.EndOfStream)
        {
            ulong minPC = Stream.ReadAddress(_addrSize);
            ulong maxPC = Stream.ReadAddress(_addrSize);
            // A pair of two zeros ends the list.
            if (minPC == 0 && maxPC == 0)
                break;
            if (minPC == _startPC)
                startPC = maxPC;
            else
            {
                ushort length = Stream.ReadUInt16();
                // The program's stream position is kept even when readPrograms is false, so the
                // program can still be fetched later through WhereFound.
                long pos = Stream.Position;
                byte[] data = null;
                if(readPrograms)
                {
                    data = new byte[length];
                    if (Stream.Read(data, 0, data.Length) != data.Length)
                        throw new IOException(string.Format("Failed to read {0} bytes from {1}", data.Length, Stream));
                }

                result.Add(new LocationListEntry(startPC + minPC, startPC + maxPC, pos, length, data));
            }
        }
        return result.ToArray();
    }
}
