/*
 * Keeps a table that maps code addresses to a function, a source file and a line, and stores it in
 * one binary layout. The layout is a header of counts, then fixed-size file, function and address
 * records, then a string table of zero-terminated UTF-8 strings that the records point into by
 * byte offset. AddressInfoStore holds everything in memory and is filled through the Set methods,
 * through Load from a stream, or through StoreBuilder, which walks a call tree and resolves each
 * node's address through another resolver. FileAddressInfoStore reads the same layout on demand
 * from an open FileStream, seeking to the needed record on each call. In both, string offset 0
 * means no string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using LanlaLix;

/// <summary>This is in-memory representation of the address info store</summary>
public class AddressInfoStore : ITextLookup, IAddressResolver
{
    /// <summary>
    /// Save always writes Version1, whose header is four ints. A Version2 header adds two more
    /// ints, the first read as AddressInfoFlags, and both readers accept either version.
    /// </summary>
    public const int Version1 = 1;
    public const int Version2 = 2;

    /// <summary>
    /// Guards the three collections in Clear, the Set methods, Save, ResolveAddress and
    /// GetFunctionAddress; Load and Translate do not take it.
    /// </summary>
    private object _objLock = new object();
    /// <summary>
    /// ResolveAddress treats index 0 as no file, and StoreBuilder stores a null there, so its real
    /// files start at 1.
    /// </summary>
    private List<string> _files = new List<string>();
    private List<FunctionRecord> _funcs = new List<FunctionRecord>();
    /// <summary>
    /// Keyed by exact code address, so a lookup only matches an address that was added as a key.
    /// </summary>
    private Dictionary<ulong, AddressRecord> _addrs = new Dictionary<ulong, AddressRecord>();

    private struct FunctionRecord
    {
        public ulong Address;
        public string Name;
    }
    private struct AddressRecord
    {
        public int FunctionIndex;
        public int FileIndex;
        public int Line;
    }

    /// <summary>
    /// Flags are only read from a Version2 header. Truncated combined with more than 4096 functions
    /// makes Load refuse the store, and Verified drives IsLoaded.
    /// </summary>
    public enum AddressInfoFlags
    {
        None = 0,
        Truncated = 1,
        Verified = 2,
    }

    private AddressInfoFlags _flags;

    /// <summary>
    /// True only when the Verified bit came from a Version2 header, so stores filled by the Set
    /// methods, by StoreBuilder or from Version1 data report false.
    /// </summary>
    public bool IsLoaded
    {
        get { return 0 != (Flags & AddressInfoFlags.Verified); }
    }

    /// <summary>
    /// Empties the tables but leaves Flags unchanged.
    /// </summary>
    public void Clear()
    {
        lock(_objLock)
        {
            _files.Clear();
            _funcs.Clear();
            _addrs.Clear();
        }
    }

    /// <summary>
    /// Pads the list with nulls up to idx. For example, setting index 5 on an empty store gives
    /// five null entries followed by the name, and Save writes those nulls as offset 0.
    /// </summary>
    public void SetSourceFile(int idx, string name)
    {
        lock(_objLock)
        {
            while (_files.Count <= idx)
                _files.Add(null);

            _files[idx] = name;
        }
    }

    public AddressInfoFlags Flags
    {
        get { return _flags; }
        private set { _flags = value; }
    }

    /// <summary>
    /// Writes the header, then one offset per file, then address and offset per function, then the
    /// address records, then the string table with its length in front.
    /// </summary>
    public void Save(Stream strm)
    {
        lock(_objLock)
        {
            List<byte> memStoreBytes = new List<byte>();
            // The string table starts with one zero byte, so offset 0 can never point at a real
            // string and is written for null names. The first real string therefore lands at
            // offset 1.
            memStoreBytes.Add(0);

            // A Version1 header holds no flags, so a store written here reloads with Flags of
            // None.
            strm.Write(BitConverter.GetBytes(Version1), 0, 4);

            strm.Write(BitConverter.GetBytes(_files.Count), 0, 4);
            strm.Write(BitConverter.GetBytes(_funcs.Count), 0, 4);
            strm.Write(BitConverter.GetBytes(_addrs.Count), 0, 4);

            // write the strings in the string table
            for(int i = 0; i < _files.Count; i++)
            {
                if(null == (_files[i]))
                {
                   strm.Write(BitConverter.GetBytes((int)0), 0, 4);
                    continue;
                }

                // Each offset is the table length before the string is appended. For example,
                // files "a.c" and "b.c" get offsets 1 and 5, because 1 + three bytes + the
                // terminator = 5.
                strm.Write(BitConverter.GetBytes((int)memStoreBytes.Count), 0, 4);
                memStoreBytes.AddRange(Encoding.UTF8.GetBytes(_files[i]));
                memStoreBytes.Add(0);
            }

            for (int i = 0; i < _funcs.Count; i++)
            {
                // write the strings in the string table
                strm.Write(BitConverter.GetBytes(_funcs[i].Address), 0, 8);
                if(null == (_funcs[i].Name))
                {
                    strm.Write(BitConverter.GetBytes((int)0), 0, 4);
                    continue;
                }
                else
                {
                    strm.Write(BitConverter.GetBytes((int)memStoreBytes.Count), 0, 4);
                    memStoreBytes.AddRange(Encoding.UTF8.GetBytes(_funcs[i].Name));
                    memStoreBytes.Add(0);
                }
            }

            // Records follow the dictionary's enumeration order, not address order.
            foreach (KeyValuePair<ulong, AddressRecord> kvp in _addrs)
            {
                strm.Write(BitConverter.GetBytes(kvp.Key), 0, 8);
                strm.Write(BitConverter.GetBytes(kvp.Value.FunctionIndex), 0, 4);
                strm.Write(BitConverter.GetBytes(kvp.Value.FileIndex), 0, 4);
                strm.Write(BitConverter.GetBytes(kvp.Value.Line), 0, 4);
            }

            // The length comes right after the fixed-size records, which is where both readers
            // look for it.
            strm.Write(BitConverter.GetBytes((int)memStoreBytes.Count), 0, 4);
            strm.Write(memStoreBytes.ToArray(), 0, memStoreBytes.Count);
        }
    }

    /// <summary>
    /// n64AddrInfoSize is the exact byte length of the area that starts at the stream's current
    /// position, and n counts the bytes consumed so each read can be checked against it. Load
    /// replaces the current contents.
    /// </summary>
    internal void Load(Stream strm, ulong n64AddrInfoSize)
    {
        long lStartOfAddrInfo = strm.Position;
        // read the initial header
        byte[] bAIData = new byte[16 + 4 + 4];
        int n = 0;
        // A 24-byte block is read before the version is known, so even a Version1 area must hold
        // at least 24 bytes.
        if ((ulong)(n + (long)(uint)bAIData.Length) > n64AddrInfoSize || bAIData.Length != strm.Read(bAIData, 0, bAIData.Length))
            throw new Exception("Failed to read address info store header");

        AddressInfoFlags storeType = AddressInfoFlags.None;

        int nMagic = BitConverter.ToInt32(bAIData, 0);
        if (nMagic != Version2 && nMagic != Version1)
            throw new Exception("Address info store format version mismatch");

        int nFiles = BitConverter.ToInt32(bAIData, 4);
        int nFuncs = BitConverter.ToInt32(bAIData, 8);
        int nAddresses = BitConverter.ToInt32(bAIData, 12);

        if (nFiles < 0 || nFuncs < 0 || nAddresses < 0)
            throw new Exception("Invalid address info store header");

        // Version2 adds eight header bytes: the flags and one more int that Load skips.
        n += 16;
        if (nMagic == Version2)
        {
            storeType = (AddressInfoFlags)BitConverter.ToInt32(bAIData, 16);
            n += 4;
            n += 4;
        }

        bool bTruncated = 0 != (storeType & AddressInfoFlags.Truncated);
        Flags = storeType;

        if (nFuncs > 4 * 1024 && bTruncated)
            throw new AddressInfoStoreTooLargeException();

        // Rewinds past header bytes that were read but do not belong to the header. For Version1,
        // the last 8 of the 24 bytes read are the start of the file records.
        strm.Position = lStartOfAddrInfo + n;
        // Records are fixed-size: 4 bytes per file, 12 per function (8 address + 4 offset) and 20
        // per address (8 key + three ints). For example, 2 files, 3 functions and 10 addresses
        // need 8 + 36 + 200 = 244 bytes. The sum is computed in long so it is compared with
        // int.MaxValue before any cast.
        long lIndexedAreaSize = ((long)nFiles * 4) + ((long)nFuncs * 12) + ((long)nAddresses * 20);
        if (lIndexedAreaSize > int.MaxValue || (ulong)(n + lIndexedAreaSize) > n64AddrInfoSize)
            throw new Exception("Failed to read address info store data");
        byte[] bIndexedArea = new byte[(int)lIndexedAreaSize];

        if ((ulong)(n + (long)(uint)bIndexedArea.Length) > n64AddrInfoSize || bIndexedArea.Length != strm.Read(bIndexedArea, 0, bIndexedArea.Length))
            throw new Exception("Failed to read address info store data");
        n += bIndexedArea.Length;

        bAIData = new byte[4];

        if ((ulong)(n + (long)(uint)bAIData.Length) > n64AddrInfoSize || bAIData.Length != strm.Read(bAIData, 0, bAIData.Length))
            throw new Exception("Failed to read address info string table header");
        n += bAIData.Length;

        int nStrTblLen = BitConverter.ToInt32(bAIData, 0);

        // The string table must end exactly where the area ends, so trailing or missing bytes make
        // the load fail.
        if (nStrTblLen < 0 || n + (long)(uint)nStrTblLen != (long)n64AddrInfoSize)
            throw new Exception("Unexpected address info area size");

        // A table larger than 64 MiB throws AddressInfoStoreTooLargeException, which happens only
        // after the exact-size check has passed.
        if (nStrTblLen > 64 * 1024 * 1024)
            throw new AddressInfoStoreTooLargeException();

        byte[] bAddrStringTable = new byte[nStrTblLen];
        if (bAddrStringTable.Length != strm.Read(bAddrStringTable, 0, bAddrStringTable.Length))
            throw new Exception("Failed to read address info string table");

        _files.Clear();
        for (int i = 0; i < nFiles; i++)
            _files.Add(ReadAddrStr(bAddrStringTable, BitConverter.ToInt32(bIndexedArea, i * 4)));

        _funcs.Clear();
        int iOfst = nFiles * 4;
        for (int i = 0; i < nFuncs; i++)
        {
            _funcs.Add(new FunctionRecord()
            {
                Address = BitConverter.ToUInt64(bIndexedArea, iOfst + i * 12),
                Name = ReadAddrStr(bAddrStringTable, BitConverter.ToInt32(bIndexedArea, iOfst + i * 12 + 8))
            });
        }
        iOfst += nFuncs * 12;

        _addrs.Clear();
        for (int i = 0; i < nAddresses; i++)
        {
            AddressRecord rec = new AddressRecord()
            {
                FunctionIndex = BitConverter.ToInt32(bIndexedArea, iOfst + i * 20 + 8),
                FileIndex = BitConverter.ToInt32(bIndexedArea, iOfst + i * 20 + 12),
                Line = BitConverter.ToInt32(bIndexedArea, iOfst + i * 20 + 16)
            };
            // Indexer assignment means a repeated address keeps the last record instead of
            // throwing.
            _addrs[BitConverter.ToUInt64(bIndexedArea, iOfst + i * 20)] = rec;
        }
    }

    /// <summary>
    /// Returns null for offsets of 0 or less and for offsets past the table. It also returns null
    /// when no zero terminator appears before the table ends, including an offset equal to the
    /// length, where the loop never runs.
    /// </summary>
    private string ReadAddrStr(byte[] bAddrStringTable, int iStrOfst)
    {
        if (iStrOfst <= 0 || iStrOfst > bAddrStringTable.Length)
            return null;

        for (int z = iStrOfst; z < bAddrStringTable.Length; z++)
        {
            if (bAddrStringTable[z] == 0)
                return Encoding.UTF8.GetString(bAddrStringTable, iStrOfst, z - iStrOfst);
        }
        return null;
    }

    /// <summary>
    /// Pads with default records (address 0, null name) up to idx, then overwrites that slot.
    /// </summary>
    public void SetFunction(int idx, ulong addr, string name)
    {
        lock(_objLock)
        {
            while (_funcs.Count <= idx) 
                _funcs.Add(new FunctionRecord());
            _funcs[idx] = new FunctionRecord() { Name = name, Address = addr };
        }
    }

    /// <summary>
    /// Overwrites any earlier record for addr. The indices are not checked here; ResolveAddress
    /// ignores any that are 0 or outside the tables.
    /// </summary>
    public void SetLineInfo(ulong addr, int iFunc, int iFile, int line)
    {
        lock(_objLock)
        {
            _addrs[addr] = new AddressRecord(){ FunctionIndex = iFunc, Line = line, FileIndex = iFile };
        }
    }

    public AddressInfo ResolveAddress(ulong addr)
    {
        lock(_objLock)
        {
            AddressRecord ar;
            if(!_addrs.TryGetValue(addr, out ar))
                return new AddressInfo() { Address = addr, FunctionName = string.Format("0x{0:x8}", addr) };

            AddressInfo ai = new AddressInfo() 
            { 
                Address = addr, 
                LineNumber = ar.Line
            };

            // Index 0 is excluded as the reserved empty entry, and in that case FunctionAddr stays
            // 0.
            if (ar.FunctionIndex > 0 && ar.FunctionIndex < _funcs.Count)
            {
                ai.FunctionName = _funcs[ar.FunctionIndex].Name;
                ai.FunctionAddr = _funcs[ar.FunctionIndex].Address;
            }
            else
                ai.FunctionName = string.Format("0x{0:x8}", addr);

            if(ar.FileIndex > 0 && ar.FileIndex < _files.Count)
                ai.SourceFile = _files[ar.FileIndex];

            return ai;
        }
    }

    /// <summary>
    /// Returns 0 both for unknown addresses and for records without a valid function index, so
    /// callers cannot tell those cases apart from a function at address 0.
    /// </summary>
    public ulong GetFunctionAddress(ulong addr)
    {
        lock(_objLock)
        {
            AddressRecord ar;
            if (!_addrs.TryGetValue(addr, out ar))
                return 0;

            if (ar.FunctionIndex <= 0 || ar.FunctionIndex >= _funcs.Count)
                return 0;

            return _funcs[ar.FunctionIndex].Address;
        }
    }

    /// <summary>
    /// Index 0 returns whatever is stored there, which is null in stores made by StoreBuilder.
    /// </summary>
    public string Translate(int iFile)
    {
        if (iFile < 0 || iFile >= _files.Count)
            return null;
        return _files[iFile];
    }

    /// <summary>
    /// Collects records from call trees into new tables, merging functions by resolved function
    /// address and files by exact name, then passes the tables to a new AddressInfoStore.
    /// </summary>
    public class StoreBuilder
    {
        private readonly IAddressResolver _resolver;

        private Dictionary<ulong, AddressRecord> _addrs = new Dictionary<ulong, AddressRecord>();
        /// <summary>
        /// Maps a function address to its record and to that record's index in _funcsList.
        /// </summary>
        private Dictionary<ulong, KeyValuePair<FunctionRecord, int>> _funcs = new Dictionary<ulong, KeyValuePair<FunctionRecord, int>>();
        private Dictionary<string, int> _stringIdxs = new Dictionary<string, int>();
        private List<string> _strings = new List<string>();
        private List<FunctionRecord> _funcsList = new List<FunctionRecord>();

        /// <summary>
        /// Slot 0 of both lists is a placeholder, so every real file and function index is at least
        /// 1. This matches the index-0 checks in ResolveAddress.
        /// </summary>
        public StoreBuilder(IAddressResolver resolver)
        {
            _resolver = resolver;
            _strings.Add(null);
            _funcsList.Add(new FunctionRecord());
        }

        /// <summary>
        /// Recurses depth-first over Children. Nodes already added, and nodes with address 0, are
        /// not resolved again, but their children are still visited.
        /// </summary>
        public void AddNode(CallTreeNode node)
        {
            if (!_addrs.ContainsKey(node.Address) && node.Address != 0)
            {
                AddressInfo ai = _resolver.ResolveAddress(node.Address);

                KeyValuePair<FunctionRecord, int> kvpFunc;
                // If the resolver returns the same FunctionAddr for several addresses (for example
                // 0 for unknown ones), they share one entry whose name comes from the first
                // address seen.
                if (!_funcs.TryGetValue(ai.FunctionAddr, out kvpFunc))
                {
                    _funcs[ai.FunctionAddr] = kvpFunc = 
                        new KeyValuePair<FunctionRecord, int>(new FunctionRecord() { Address = ai.FunctionAddr, Name = ai.FunctionName }, _funcsList.Count);
                    _funcsList.Add(kvpFunc.Key);
                }

                int nFileIdx = 0;
                // A null SourceFile keeps file index 0. When the name is already known,
                // TryGetValue writes its existing index into nFileIdx.
                if (null != ai.SourceFile && !_stringIdxs.TryGetValue(ai.SourceFile, out nFileIdx))
                {
                    _stringIdxs[ai.SourceFile] = nFileIdx = _strings.Count;
                    _strings.Add(ai.SourceFile);
                }

                _addrs[node.Address] = new AddressRecord() { FileIndex = nFileIdx, FunctionIndex = kvpFunc.Value, Line = ai.LineNumber };
            }

            if (node.Children != null)
            {
                foreach (KeyValuePair<string, CallTreeNode> kvp in node.Children)
                    AddNode(kvp.Value);
            }
        }

        /// <summary>
        /// The new store uses these same collection instances, so later AddNode calls also change
        /// it; its Flags stay None.
        /// </summary>
        public AddressInfoStore Build()
        {
            return new AddressInfoStore()
            {
                _addrs = _addrs,
                _files = _strings,
                _funcs = _funcsList
            };
        }
    }
}

/// <summary>
/// Keeps only the header counts and computed offsets in memory. Every lookup seeks the stream
/// before reading, so the stream's position changes on each call.
/// </summary>
public class FileAddressInfoStore : ITextLookup, IAddressResolver
{
    FileStream _fs;
    readonly long _lFileStart;

    readonly int _nFiles;
    readonly int _nFuncs;
    readonly int _nAddrs;

    // read from data all the time
    readonly long _lStrTblStart;
    readonly int _nStrTblLen;
    readonly int _nAddrStoreSize;
    readonly int _nHeaderSize;

    /// <summary>
    /// This is the Version2 header size; Version1 uses only the first 16 bytes.
    /// </summary>
    public const int HeaderSize = 4 + 4 + 4 + 4 + 4 + 4;

    private AddressInfoStore.AddressInfoFlags _n32StoreType;
    public AddressInfoStore.AddressInfoFlags Flags
    {
        get { return _n32StoreType; }
        private set { _n32StoreType = value; }
    }

    public bool IsLoaded
    {
        get { return 0 != (Flags & AddressInfoStore.AddressInfoFlags.Verified); }
    }

    /// <summary>
    /// lStartOfAddrInfo and n64AddrInfoSize mark the area inside the file. The constructor checks
    /// the header and that the string table fills the area exactly, but reads no records.
    /// </summary>
    public FileAddressInfoStore(FileStream fs, long lStartOfAddrInfo, ulong n64AddrInfoSize)
    {
        _fs = fs;
        _lFileStart = lStartOfAddrInfo;
        fs.Seek(lStartOfAddrInfo, SeekOrigin.Begin);
        byte[] bHeader = new byte[HeaderSize];

        // The full 24-byte header is read first, so a Version1 area must also be at least 24 bytes
        // long.
        if ((uint)bHeader.Length > n64AddrInfoSize || bHeader.Length != fs.Read(bHeader, 0, bHeader.Length))
            throw new Exception("Failed to read address info store header");

        int nMagic = BitConverter.ToInt32(bHeader, 0);
        if (nMagic != AddressInfoStore.Version2 && nMagic != AddressInfoStore.Version1)
            throw new Exception("Address info store format version mismatch");

        _nFiles = BitConverter.ToInt32(bHeader, 4);
        _nFuncs = BitConverter.ToInt32(bHeader, 8);
        _nAddrs = BitConverter.ToInt32(bHeader, 12);

        _nHeaderSize = nMagic == AddressInfoStore.Version1 ? 16 : HeaderSize;

        if (nMagic == AddressInfoStore.Version2)
        {
            Flags = (AddressInfoStore.AddressInfoFlags)BitConverter.ToInt32(bHeader, 16);
            _nAddrStoreSize = BitConverter.ToInt32(bHeader, 20);
        }

        if (_nFiles < 0 || _nFuncs < 0 || _nAddrs < 0)
            throw new Exception("Invalid address info store header");

        // The string table starts after the header, 4 bytes per file, 12 per function, 20 per
        // address and the 4-byte length. For example, Version1 with 2 files, 3 functions and 10
        // addresses gives start + 16 + 244 + 4 = start + 264.
        _lStrTblStart = _lFileStart + _nHeaderSize + (long)_nFiles * 4 + (long)_nFuncs * 12 + (long)_nAddrs * 20 + 4 /*4 bytes length*/;

        if (_lStrTblStart - _lFileStart > (long)n64AddrInfoSize)
            throw new Exception("String table too large");

        fs.Seek(_lStrTblStart - 4 , SeekOrigin.Begin);

        bHeader = new byte[4];
        if(bHeader.Length != fs.Read(bHeader, 0, bHeader.Length))
            throw new Exception("Failed to read address info string table header");

        _nStrTblLen = BitConverter.ToInt32(bHeader, 0);

        // The same exact-fill rule as Load: the table must end exactly at the end of the area.
        if (_nStrTblLen < 0 || _lStrTblStart - lStartOfAddrInfo + (long)(uint)_nStrTblLen != (long)n64AddrInfoSize)
            throw new Exception("Unexpected address info area size");
    }

    /// <summary>
    /// Unlike the in-memory store, an out-of-range index throws instead of returning null, and a
    /// zero offset yields an empty string.
    /// </summary>
    public string Translate(int iFile)
    {
        long lFileDataStart = _lFileStart + _nHeaderSize;

        if (iFile < 0 || iFile >= _nFiles)
            throw new Exception("Invalid file number: " + iFile.ToString());

        _fs.Seek(lFileDataStart + iFile * 4, SeekOrigin.Begin);
        byte[] bFileRecord = new byte[4];
        if (bFileRecord.Length != _fs.Read(bFileRecord, 0, bFileRecord.Length))
            throw new Exception("Failed to read file record");

        UInt32 n32NameOffst = BitConverter.ToUInt32(bFileRecord, 0);
        return ReadString(n32NameOffst);
    }

    /// <summary>
    /// addr is used as a record position in the address table, not as a code address: record addr
    /// sits at tableStart + addr * 20, and the returned Address is that position. The file and
    /// function indices are checked against the counts, and 0 is accepted for both.
    /// </summary>
    public AddressInfo ResolveAddress(ulong addr)
    {
        if (addr >= (ulong)_nAddrs)
            throw new ArgumentException(string.Format("Invalid address: {0:x} >= {1:x}", addr, _nAddrs));

        long lFileDataStart = _lFileStart + _nHeaderSize;
        long lFuncOffsetStart = lFileDataStart + _nFiles * 4;
        long lAddrInfStart = lFuncOffsetStart + _nFuncs * 12;

        _fs.Seek(lAddrInfStart + (long)addr * (8 + 4 + 4 + 4), SeekOrigin.Begin);
        byte[] bData = new byte[8 + 4 + 4 + 4];

        if (bData.Length != _fs.Read(bData, 0, bData.Length))
            throw new Exception("Failed to read address info string table header");

        int iFunc = BitConverter.ToInt32(bData, 8);
        int iFile = BitConverter.ToInt32(bData, 12);
        int iLine = BitConverter.ToInt32(bData, 16);

        if (iFile < 0 || iFile >= _nFiles)
            throw new Exception("Invalid file number: " + iFile.ToString());

        // seek to the right record
        _fs.Seek(lFileDataStart + iFile * 4, SeekOrigin.Begin);
        bData = new byte[4];
        // read and verify
        if (bData.Length != _fs.Read(bData, 0, bData.Length))
            throw new Exception("Failed to read file record");

        UInt32 n32FileOffset = BitConverter.ToUInt32(bData, 0);

        if (iFunc < 0 || iFunc >= _nFuncs)
            throw new Exception("Invalid function number: " + iFunc.ToString());

        // seek to the right record
        _fs.Seek(lFuncOffsetStart + iFunc * (4 + 4 + 4), SeekOrigin.Begin);
        bData = new byte[12];

        // read and verify
        if (bData.Length != _fs.Read(bData, 0, bData.Length))
            throw new Exception("Failed to read function record");

        // decode
        ulong n64FuncAddr = BitConverter.ToUInt64(bData,0);
        UInt32 n32FuncOffset = BitConverter.ToUInt32(bData, 8);

        string strFile = ReadString(n32FileOffset);
        string strFunc = ReadString(n32FuncOffset);
        return new AddressInfo() { Address = addr, FunctionAddr = n64FuncAddr, FunctionName = strFunc, LineNumber = iLine, SourceFile = strFile };
    }

    /// <summary>
    /// Offset 0 returns an empty string. At most 4096 bytes are read, stopping at the first zero,
    /// so a longer string comes back cut at 4096 bytes.
    /// </summary>
    string ReadString(UInt32 n32StrOffset)
    {
        if (n32StrOffset == 0)
            return "";

        if (n32StrOffset > _nStrTblLen)
            throw new Exception("Invalid string table offset: " + n32StrOffset.ToString());

        _fs.Seek(_lStrTblStart + n32StrOffset, SeekOrigin.Begin);

        byte[] bHeader = new byte[4096];
        int nBytesRead = _fs.Read(bHeader, 0, bHeader.Length);
        for (int i = 0; i < nBytesRead; i++)
            if (0 == bHeader[i])
            {
                nBytesRead = i;
                break;
            }

        return Encoding.UTF8.GetString(bHeader, 0, nBytesRead);
    }    
}
