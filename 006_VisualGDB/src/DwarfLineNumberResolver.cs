/*
 * Reads one location list from a byte stream in the pre-version-5 DWARF layout and turns each
 * range entry into a LocationListEntry rebased on the current base address, keeping or skipping
 * the program bytes that follow each range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.ELFParser.DwarfConstants;

public class LocationListReader : ISampleReader
{

    int _addrSize;
    ulong _startPC;

    internal LocationListReader(ObjectFile.BinaryReadHelper stream, int addrSize)
    {
        _startPC = ulong.MaxValue;
        Stream = stream;
        _addrSize = addrSize;
        // The guard avoids a 64-bit shift, which C# masks to a shift of 0 and which would make the
        // marker 0; for a 4-byte address the marker is 0xFFFFFFFF.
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
            if (minPC == 0 && maxPC == 0)
                break;
            // An all-ones start marks a base address selection entry: its second address becomes
            // the new base, and no entry is emitted for it.
            if (minPC == _startPC)
                startPC = maxPC;
            else
            {
                ushort length = Stream.ReadUInt16();
                long pos = Stream.Position;
                byte[] data = null;
                if(readPrograms)
                {
                    data = new byte[length];
                    if (Stream.Read(data, 0, data.Length) != data.Length)
                        throw new IOException(string.Format("Failed to read {0} bytes from {1}", data.Length, Stream));
                }
                else
                    Stream.Position += length;

                // Bounds are relative to the base, so with base 0x8000 a pair 0x10/0x20 yields
                // 0x8010-0x8020; pos is where the program bytes start.
                result.Add(new LocationListEntry(startPC + minPC, startPC + maxPC, pos, length, data));
            }
        }
        return result.ToArray();
    }
}
