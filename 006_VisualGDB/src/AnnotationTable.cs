/*
 * Reads an annotation block from a tracepoint file and maps a source file name to its
 * address-to-line records. The constructor parses an 8-byte header holding the version and the
 * log2 of the bucket count, then loads the table of 32-bit bucket offsets into memory and records
 * where the variable-length data begins. LookupFileAnnotations hashes a file's base name and takes
 * that bucket's byte range from two adjacent offsets. It reads just that range from the shared
 * stream and decodes it with ReadVarInt32. The stream stays open and each lookup repositions it,
 * so one instance must not serve lookups concurrently.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

public class AnnotationTable
{
    /// <summary>
    /// Held open for the object's lifetime; every lookup seeks and reads it.
    /// </summary>
    private FileStream stream;
    private long bucketDescriptorFileOffset;
    private long dataLength;
    private ITextLookup metadata;
    private byte[] buckets;
    private readonly int addressHashMask;

    public const uint HighBitMask = unchecked((uint)2147483648L);

    public AnnotationTable(FileStream stm, ulong offsetInTracepointFile, ulong lengthInFile, ITextLookup mdt)
    {
        this.stream = stm;
        this.metadata = mdt;

        stm.Seek((long)offsetInTracepointFile, SeekOrigin.Begin);
        byte[] hdr = new byte[8];
        if (stm.Read(hdr, 0, hdr.Length) != hdr.Length)
            throw new Exception("Failed to read annotation block header");

        int version = BitConverter.ToInt32(hdr, 0);
        uint hashTableSizeLog = BitConverter.ToUInt32(hdr, 4);

        if (version != 1)
            throw new Exception("Unsupported annotation format version: " + version.ToString());

        if (hashTableSizeLog > 24)
            throw new Exception("Unsupported annotation hash table size: " + hashTableSizeLog.ToString());

        // A log of 24 caps the table at 16M buckets (64 MB). Example: a log of 3 gives 8 buckets,
        // a 32-byte table and mask 7.
        var entryCount = 1 << (int)hashTableSizeLog;
        buckets = new byte[entryCount * sizeof(uint)];
        addressHashMask = entryCount - 1;

        if (stm.Read(buckets, 0, buckets.Length) != buckets.Length)
            throw new Exception("Failed to read annotation block bucket descriptors");

        // Offsets read from the bucket table are relative to this position, just past the header
        // and the table.
        bucketDescriptorFileOffset = (long)offsetInTracepointFile + (int)hdr.Length + buckets.Length; //this is the beginning of the 4-byte words that point to specific offsets in the remainder of the buckets data
        // The bytes left for bucket data; the last bucket runs to this end.
        dataLength = (long)lengthInFile - (int)hdr.Length - buckets.Length;
        if (dataLength < 0)
            throw new Exception("Invalid length of annotation data block");
    }
    #region Hashing algorithm

    public static uint ComputeHash(string data)
    {
        uint result = 0;
        uint ks0 = 0xDEAD1F59;

        byte[] bytes = Encoding.UTF8.GetBytes(data);
        foreach (byte b in bytes)
        {
            // The key advances once per byte: it shifts left by one, and its new low bit is the
            // inverted XOR of bits 18 and 11 of the old key.
            uint tmp = (ks0 >> 18) ^ (ks0 >> 11) ^ 1;
            ks0 <<= 1;
            ks0 |= (tmp & 1);
            // Masking with 0xFFFFFFDF clears bit 5 of each byte, so ASCII upper- and lower-case
            // letters hash alike.
            result += (((b & 0xFFFFFFDF)) * (ks0 + (ks0 >> 24)));

        }
        return result;
    }

    /// <summary>
    /// Decodes a signed varint: 7 bits per byte, low group first, with the high bit marking that
    /// more bytes follow. index is left just after the last byte, and reading past the array end
    /// throws.
    /// </summary>
    public static int ReadVarInt32(byte[] bytes, ref int index)
    {
        int result = 0;
        int offset = 0;
        while (true)
        {
            byte next = bytes[index++];
            result |= ((next & 127) << offset);

			if ((next & 128) == 0)
                break;
            offset += 7;
        }
        // Bit offset+6 is the top bit of the last group and acts as the sign; if it is set, all
        // higher bits are filled. Example: the single byte 0x7F gives 127, bit 6 is set, so the
        // result becomes -1.
        if ((result & (1 << (offset + 6))) != 0)
            result |= ~((1 << (offset + 6)) - 1);
        return result;
    }

    /// <summary>
    /// Same decoding as ReadVarInt32, widened to 64 bits.
    /// </summary>
    public static long ReadVarInt64(byte[] bytes, ref int index)
    {
        long result = 0;
        int offset = 0;
        while (true)
        {
            byte next = bytes[index++];
            result |= ((long)(next & 127) << offset);
            
			if ((next & 128) == 0)
                break;
            offset += 7;
        }
        if ((result & ((long)1 << (offset + 6))) != 0)
            result |= ~(((long)1 << (offset + 6)) - 1);
        return result;
    }
    #endregion

    #region Data

    public struct AnnotationFile
    {
        public string FileName;
        public Dictionary<int, AnnotationEntry> Entries;

        public override string ToString() { return this.FileName; }
    }


    public struct AnnotationEntry
    {
        public int Id;
        public int Index;
    }
	
	#endregion
	
	public List<AnnotationTable.AnnotationFile> LookupFileAnnotations(string addr)
    {
        if (addr == null)
            return null;

        // Only the text after the last slash or backslash is hashed, so paths that differ only in
        // their directory land in the same bucket.
        int slashIdx = addr.LastIndexOfAny(new char[] { '\\', '/' });
        string adRes = addr;
        if (slashIdx != -1)
            adRes = addr.Substring(slashIdx + 1);

        //hash is based on the basename-extension only
        long hashIdx = (ComputeHash(adRes) & addressHashMask);

        byte[] intBuf;
        uint offset = BitConverter.ToUInt32(buckets, (int)hashIdx * 4);
        uint nextBucketOffset;
        // The last bucket has no following table entry, so its end is the data length.
        if (hashIdx == addressHashMask)
            nextBucketOffset = (uint)dataLength;
        else
            nextBucketOffset = BitConverter.ToUInt32(buckets, (int)hashIdx * 4 + 4);
        // The top bit of each stored offset is masked off and plays no part in addressing.
        offset &= 0x7fffffff;
        nextBucketOffset &= 0x7fffffff;
        if (offset > nextBucketOffset)
            return null; //corrupt hash pointers

        int bytesToRead = (int)(nextBucketOffset - offset);
        if (bytesToRead > dataLength)
            return null; //bad entry

        intBuf = new byte[bytesToRead];
        this.stream.Seek(bucketDescriptorFileOffset + offset, SeekOrigin.Begin);
        if (this.stream.Read(intBuf, 0, intBuf.Length) != intBuf.Length)
            return null;

        try
        {
            List<AnnotationTable.AnnotationFile> result = new List<AnnotationTable.AnnotationFile>();
            int start = 0;
            // Each record is a file hash, a count, then count triples of address, line and column,
            // all varints. One bucket can hold several files whose names share a hash.
            while (start < intBuf.Length)
            {
                int fileHash = ReadVarInt32(intBuf, ref start);
                int lineCount = ReadVarInt32(intBuf, ref start);

                AnnotationFile info = new AnnotationFile() { Entries = new Dictionary<int, AnnotationEntry>() };
                info.FileName = metadata.Translate(fileHash);
                if (info.FileName == null)
                    throw new Exception("Corrupt file annotation hash bucket");

                for (int i = 0; i < lineCount; i++)
                {
                    int address = ReadVarInt32(intBuf, ref start);
                    int line = ReadVarInt32(intBuf, ref start);
                    int column = ReadVarInt32(intBuf, ref start);
                    // Negative addresses are dropped, and a repeated address keeps its last
                    // triple.
                    if (address >= 0)
                        info.Entries[address] = new AnnotationEntry() { Id = line, Index = column };
                }
                result.Add(info);
            }
            return result;
        }
        catch
        {
            // Any decoding failure, such as reading past the buffer or meeting an unknown file
            // hash, discards the whole bucket and yields null.
            return null;
        }
    }
}
