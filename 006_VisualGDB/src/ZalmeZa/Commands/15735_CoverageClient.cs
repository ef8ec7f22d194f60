/*
 * Runs a helper server process that shares one named memory map and two named semaphores with this
 * client, all named with a fresh GUID. The constructor sizes the map, starts the server, waits for
 * its first response, then relocates each complete coverage block's info bytes into the map and
 * assigns counter slots, building counter ranges sorted by target address. CollectCoverage reads
 * those ranges through an IMemoryReader, copies changed bytes into the map, and for changed files
 * (or all when forced) writes a request and waits for the reply. Dispose sets the request flags to
 * 1 and releases the request semaphore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MeldeTia.Tools;

public class CoverageClient : IDisposable
{
	private SharedMemoryBlock sharedMemory;
	private Semaphore requestSemaphore;
	private Semaphore responseSemaphore;
	private Process serverProcess;
	/// <summary>
	/// Byte size of SharedHeader, which marshals to 1024 ints (4096 bytes); the RequestHeader
	/// starts right after it.
	/// </summary>
	private int headerSize;
	private JobObject serverJob;
	private const int DefaultTimeout = 15000;
	private const int ServerVersion = 1;
	/// <summary>
	/// Offset the server reports for the start of the map; every offset in this class is in that
	/// space and GetPointer subtracts it.
	/// </summary>
	private readonly int blockOffset;
	private readonly CoverageFile[] files;
	private readonly CoverageRange[] ranges;
	private readonly int requestOffset;
	private readonly CoverageOptions options;

	public bool IsRunning
	{
		get
		{
			// A null process gives null, which does not equal false, so this is false until the
			// server starts and again after it exits.
			return this.serverProcess?.HasExited == false;
		}
	}

	/// <summary>
	/// Writes a RequestHeader with Flags 0 at requestOffset, then one 4-byte InfoOffset per dirty
	/// file directly after it, filling the blocks.Length * 4 bytes reserved for this list.
	/// </summary>
	void WriteRequest(CoverageFile[] dirtyFiles)
	{
		int dataOffset = this.requestOffset + Marshal.SizeOf(typeof(RequestHeader));
		RequestHeader header = new RequestHeader()
		{
			Flags = 0,
			FileCount = dirtyFiles.Length,
			DataOffset = dataOffset,
		};
		byte[] data = dirtyFiles.SelectMany(f => BitConverter.GetBytes(f.InfoOffset)).ToArray();
		Marshal.StructureToPtr(header, this.GetPointer(this.requestOffset), false);
		Marshal.Copy(data, 0, this.GetPointer(header.DataOffset), data.Length);
	}

	/// <summary>
	/// Clears every dirty flag, reads all counter ranges by one of three strategies, and lets
	/// UpdateRange mark files whose bytes changed. If any file is dirty or force is set, a request
	/// naming those files is sent and the call blocks for the reply; timings record the read and
	/// update durations.
	/// </summary>
	public SourceFileInfo[] CollectCoverage(IMemoryReader reader, bool force, out CoverageTimings timings)
	{
		timings = default(CoverageTimings);
		DateTime now = DateTime.Now;
		foreach (CoverageFile file in this.files)
		{
			file.IsDirty = false;
		}

		// A batch reader receives every range at once, with MaxGapPercent passed through.
		IBatchReader batchReader = reader as IBatchReader;
		if (batchReader != null)
		{
			MemoryRequest[] requests = new MemoryRequest[this.ranges.Length];
			for (int i = 0; i < requests.Length; i++)
			{
				CoverageRange range = this.ranges[i];
				requests[i] = new MemoryRequest()
				{
					Address = range.Address,
					Data = new byte[range.Size],
					Length = range.Size,
				};
			}
			batchReader.ReadMemoryBatch(requests, this.options.MaxGapPercent);
			for (int i = 0; i < requests.Length; i++)
			{
				this.UpdateRange(this.ranges[i], requests[i].Data, 0, force);
			}
		}
		else if (this.options.MaxChunkSize == 0)
		{
			// A MaxChunkSize of 0 reads each range by itself.
			foreach (CoverageRange range in this.ranges)
			{
				byte[] data = new byte[range.Size];
				reader.ReadMemory(range.Address, data, 0, data.Length);
				this.UpdateRange(range, data, 0, force);
			}
		}
		else
		{
			// Ranges come in address order; each joins the open chunk if TryMerge allows,
			// otherwise the open chunk is read and a new one starts. Zero-size ranges are skipped,
			// and the last ReadChunk reads the final chunk, doing nothing if none was opened.
			CoverageChunk chunk = null;
			foreach (CoverageRange range in this.ranges)
			{
				if (range.Size != 0)
				{
					if (chunk == null || !chunk.TryMerge(range, this.options))
					{
						this.ReadChunk(reader, chunk, force);
						chunk = new CoverageChunk(range);
					}
				}
			}
			this.ReadChunk(reader, chunk, force);
		}

		timings.CollectionTime = DateTime.Now - now;
		// With force set every file is treated as dirty, even if no counter changed.
		CoverageFile[] dirtyFiles = this.files.Where(f => f.IsDirty || force).ToArray();
		if (dirtyFiles.Length != 0)
		{
			foreach (CoverageFile singleRecord in dirtyFiles)
			{
				if (File.Exists(singleRecord.Path))
				{
					File.Delete(singleRecord.Path);
				}
			}
			now = DateTime.Now;
			this.WriteRequest(dirtyFiles);
			// Hands the request to the server, then waits up to ResponseTimeout milliseconds for
			// the response semaphore.
			this.requestSemaphore.Release();
			if (!this.responseSemaphore.WaitOne(this.options.ResponseTimeout))
			{
				throw new TimeoutException("Coverage server failed to update the coverage data");
			}
			timings.UpdateTime = DateTime.Now - now;
		}
		// Empty when nothing changed and force is false.
		return DataExtensions.ArraySelect<CoverageFile, SourceFileInfo>(dirtyFiles, f => f.Info);
	}

	/// <summary>
	/// Skips the range when its bytes match the last copy and force is false. Otherwise it stores
	/// the new bytes, marks the owning file dirty and copies them into the map at SharedOffset. The
	/// first call for a range always copies, because ExpectedData starts as null.
	/// </summary>
	void UpdateRange(CoverageRange range, byte[] data, int offset, bool force)
	{
		if (range.ExpectedData != null && !force)
		{
			bool unchanged = true;
			for (int i = 0; i < range.Size; i++)
			{
				if (range.ExpectedData[i] != data[offset + i])
				{
					unchanged = false;
					break;
				}
			}
			if (unchanged)
			{
				return;
			}
		}

		if (range.ExpectedData == null)
		{
			range.ExpectedData = new byte[range.Size];
		}

		for (int i = 0; i < range.Size; i++)
		{
			range.ExpectedData[i] = data[offset + i];
		}
		range.File.IsDirty = true;
		Marshal.Copy(data, offset, this.GetPointer(range.SharedOffset), range.Size);
	}

	void ReadChunk(IMemoryReader reader, CoverageChunk chunk, bool force)
	{
		if (chunk == null)
		{
			return;
		}
		byte[] array = new byte[chunk.Size];
		reader.ReadMemory(chunk.StartAddress, array, 0, array.Length);
		foreach (CoverageRange range in chunk.Ranges)
		{
			// Position of the range inside the chunk buffer, e.g. a chunk at 0x2000 and a range at
			// 0x2010 give offset 16.
			int offset = (int)(range.Address - chunk.StartAddress);
			this.UpdateRange(range, array, offset, force);
		}
	}

	private static int Align8(int value)
	{
		// Rounds up to a multiple of 8, since + binds tighter than &: 13 gives 20 & -8 = 16, and
		// 16 stays 16.
		return value + 7 & -8;
	}

	public CoverageClient(string serverPath, ParameterBlock parameters, CoverageOptions options)
	{
		this.options = options;
		Guid guid = Guid.NewGuid();
		string str = guid.ToString();
		string mapName = "LiveCoverageMap_" + str;
		string inputEventName = "LiveCoverageIn_" + str;
		string outputEventName = "LiveCoverageOut_" + str;
		int infoSize = 0;
		int counterSize = 0;
		// Only complete blocks count; infoSize sums their raw info bytes and counterSize sums the
		// sizes of symbols that have a size.
		DetachedCoverageBlock[] blocks = DataExtensions.ArrayWhere<DetachedCoverageBlock>(parameters.Items, block => block.IsComplete);
		foreach (DetachedCoverageBlock block in blocks)
		{
			infoSize += block.Data.Length;
			counterSize += block.Symbols.Where(s => !s.HasNoSize).Sum(s => s.Size);
		}
		this.headerSize = Marshal.SizeOf(typeof(SharedHeader));
		// Room for the header, the request header, one 4-byte offset per block, the aligned info
		// bytes and the counters.
		int totalSize = Align8(infoSize) + counterSize + this.headerSize + Marshal.SizeOf(typeof(RequestHeader)) + blocks.Length * 4;
		this.sharedMemory = new SharedMemoryBlock(mapName, totalSize, true);
		this.requestSemaphore = new Semaphore(0, int.MaxValue, inputEventName);
		this.responseSemaphore = new Semaphore(0, int.MaxValue, outputEventName);

		Process process = new Process();
		ProcessStartInfo processStartInfo = new ProcessStartInfo();
		processStartInfo.FileName = serverPath;
		processStartInfo.Arguments = mapName + " " + inputEventName + " " + outputEventName;
		processStartInfo.UseShellExecute = false;
		processStartInfo.CreateNoWindow = true;
		process.StartInfo = processStartInfo;
		this.serverProcess = process;
		try
		{
			this.serverProcess.Start();
		}
		catch (Win32Exception ex)
		{
			// Win32Exception from Start is reported as the server file being missing.
			throw new Exception("Missing " + this.serverProcess.StartInfo.FileName, ex);
		}
		this.serverJob = new JobObject(true, new Process[] { this.serverProcess });
		// Index 0 means the server released the response semaphore first; its exit or a timeout
		// after InitTimeout milliseconds throws.
		if (WaitHandle.WaitAny(new WaitHandle[] { this.responseSemaphore, ProcessWaitHandles.GetExitHandle(this.serverProcess) }, this.options.InitTimeout) != 0)
		{
			throw new Exception("Coverage server failed to initialize correctly");
		}

		// The server fills the header; the version must equal ServerVersion and BlockOffset must
		// be nonzero before any offset can be mapped.
		SharedHeader header = (SharedHeader)Marshal.PtrToStructure(this.sharedMemory.BaseAddress, typeof(SharedHeader));
		if (header.Version != ServerVersion)
		{
			throw new Exception("Unexpected coverage server version: " + header.Version.ToString());
		}
		if (header.BlockOffset == 0)
		{
			throw new Exception("Coverage server block is corrupt");
		}
		this.blockOffset = header.BlockOffset;
		this.files = this.CreateFiles(header, blocks, infoSize, counterSize, out this.requestOffset);
		// Sorting by address lets chunk merging grow each chunk only forward.
		this.ranges = this.files.SelectMany(f => f.Ranges).OrderBy(r => r.Address).ToArray();
	}

	private IntPtr GetPointer(int offset)
	{
		// Turns a server-space offset into a local pointer, e.g. BlockOffset 0x1000 and offset
		// 0x1040 give 0x40 into the map.
		return this.sharedMemory.PointerAt(offset - this.blockOffset);
	}

	/// <summary>
	/// Lays out the info area right after the request header and per-file offset list, relocates
	/// each block into it, copies the result into the map and returns one CoverageFile per rooted
	/// source path.
	/// </summary>
	private CoverageFile[] CreateFiles(SharedHeader header, DetachedCoverageBlock[] blocks, int infoSize, int counterSize, out int requestOffset)
	{
		// Slot 0 of the server's symbol table holds the address used for __gcov_merge_add, the
		// only host symbol relocation can resolve.
		int mergeFunction = header.SymbolTable[0];
		if (mergeFunction == 0)
		{
			throw new Exception("Missing __gcov_merge_add");
		}
		Dictionary<string, int> dictionary = new Dictionary<string, int>();
		dictionary["__gcov_merge_add"] = mergeFunction;
		requestOffset = header.BlockOffset + this.headerSize;
		int requestEnd = requestOffset + Marshal.SizeOf(typeof(RequestHeader));

		List<byte> info = new List<byte>();
		List<CoverageFile> result = new List<CoverageFile>();
		int infoOffset = requestEnd + blocks.Length * 4;
		// Counters start at the first 8-byte boundary after the info bytes.
		CounterAllocator allocator = new CounterAllocator(Align8(infoOffset + infoSize));

		foreach (DetachedCoverageBlock block in blocks)
		{
			string path = block.SourceFileName;
			// Blocks without a rooted source path get no file; since infoSize counts every
			// complete block, skipping one makes the info size check below throw.
			if (path != null && Path.IsPathRooted(path))
			{
				CoverageFile file = new CoverageFile(Path.GetFullPath(path), infoOffset + info.Count, result.Count);
				this.RelocateBlock(block, info, file, dictionary, allocator);
				result.Add(file);
			}
		}

		if (info.Count != infoSize)
		{
			throw new Exception(string.Format("Unexpected info block size: {0} instead of {1}", info.Count, infoSize));
		}
		if (allocator.AllocatedBytes > counterSize)
		{
			throw new Exception(string.Format("Unexpected counter block size: {0} instead of {1}", allocator.AllocatedBytes, counterSize));
		}
		Marshal.Copy(info.ToArray(), 0, this.GetPointer(infoOffset), info.Count);
		return result.ToArray();
	}

	void RelocateBlock(DetachedCoverageBlock block, List<byte> info, CoverageFile file, Dictionary<string, int> hostSymbols, CounterAllocator allocator)
	{
		// Works on a copy so the block's own data is untouched. Each relocation reads a 32-bit
		// value at its offset, resolves it and writes the result back in place.
		byte[] data = (byte[])block.Data.Clone();
		foreach (DetachedCoverageBlock.Relocation relocation in block.Relocations)
		{
			int value = BitConverter.ToInt32(data, (int)relocation.Offset);
			int resolved;
			switch (relocation.Kind)
			{
				case DetachedCoverageBlock.RelocationKind.Block:
					// The value is an offset inside this block's info data, made absolute by
					// adding the file's InfoOffset.
					resolved = file.InfoOffset + value;
					break;
				case DetachedCoverageBlock.RelocationKind.String:
					DetachedCoverageBlock.SymbolEntry symbol = block.Symbols[value];
					int hostAddress;
					// Sizeless symbols must be found among host symbols, otherwise construction
					// fails; sized symbols get a fresh counter slot from the allocator.
					if (symbol.HasNoSize)
					{
						if (hostSymbols.TryGetValue(symbol.Name, out hostAddress))
						{
							resolved = hostAddress;
						}
						else
						{
							throw new Exception("Unresolved host symbol: " + symbol.Name);
						}
					}
					else
					{
						resolved = allocator.Allocate(file, symbol.Alignment, symbol.Size);
					}
					break;
				default:
					throw new Exception("Unsupported coverage relocation type:" + ((int)relocation.Kind).ToString());
			}
			BitConverter.GetBytes(resolved).CopyTo(data, (int)relocation.Offset);
		}
		info.AddRange(data);
	}

	public void Dispose()
	{
		// Writes 1 into the request Flags field (the int just past the header) and wakes the
		// server, then waits up to ResponseTimeout milliseconds for it to exit before releasing
		// the map and job.
		Marshal.WriteInt32(this.sharedMemory.BaseAddress, this.headerSize, 1);
		this.requestSemaphore.Release();
		this.serverProcess.WaitForExit(this.options.ResponseTimeout);
		this.sharedMemory.Dispose();
		this.serverJob.Dispose();
	}

	/// <summary>
	/// A contiguous address span covering one or more ranges, read with a single ReadMemory call;
	/// gapBytes counts bytes inside it that belong to no range.
	/// </summary>
	private class CoverageChunk
	{
		public readonly ulong StartAddress;
		private int size;
		private int gapBytes;
		private List<CoverageRange> ranges = new List<CoverageRange>();

		public int Size
		{
			get { return this.size; }
			private set { this.size = value; }
		}

		private ulong EndAddress
		{
			get { return this.StartAddress + (uint)this.Size; }
		}

		public IEnumerable<CoverageRange> Ranges
		{
			get { return this.ranges; }
		}

		public CoverageChunk(CoverageRange range)
		{
			this.StartAddress = range.Address;
			this.Size = range.Size;
			this.ranges.Add(range);
		}

		/// <summary>
		/// Refuses once the chunk exceeds MaxChunkSize. The gap from the chunk end to the new range
		/// is added, and the merge fails when total gap bytes exceed MaxGapPercent of the current
		/// size. Example: size 100 and a range starting 10 bytes past the end give 10 percent; if
		/// allowed, the chunk grows to cover the range end. A range starting before the end adds no
		/// gap.
		/// </summary>
		public bool TryMerge(CoverageRange range, CoverageOptions options)
		{
			if (this.Size > options.MaxChunkSize)
			{
				return false;
			}
			int gap = this.gapBytes;
			if (range.Address > this.EndAddress)
			{
				gap += (int)(range.Address - this.EndAddress);
			}
			ulong rangeEnd = range.Address + (uint)range.Size;
			int newSize = this.Size;
			if (rangeEnd > this.EndAddress)
			{
				newSize = (int)(rangeEnd - this.StartAddress);
			}
			if (gap * 100L / this.Size > options.MaxGapPercent)
			{
				return false;
			}
			this.gapBytes = gap;
			this.Size = newSize;
			this.ranges.Add(range);
			return true;
		}
	}

	private class CoverageRange
	{
		public CoverageFile File;
		public readonly int SharedOffset;
		public readonly int Size;
		public readonly ulong Address;
		public byte[] ExpectedData;

		public CoverageRange(CoverageFile file, int sharedOffset, int size, ulong address)
		{
			this.File = file;
			this.SharedOffset = sharedOffset;
			this.Size = size;
			this.Address = address;
			// Ranges at address 0 are never added to the file, so they are never read from the
			// target.
			if (address != 0)
			{
				file.Ranges.Add(this);
			}
		}

		public override string ToString()
		{
			return string.Format("0x{0:x8}, {1} => 0x{2:x8}", this.Address, this.Size, this.SharedOffset);
		}
	}

	/// <summary>
	/// Hands out counter slots back to back from startOffset with no padding, counting the bytes it
	/// has given out.
	/// </summary>
	private class CounterAllocator
	{
		private int nextOffset;
		private int allocatedBytes;
		private List<CoverageRange> ranges = new List<CoverageRange>();

		public int AllocatedBytes
		{
			get { return this.allocatedBytes; }
			private set { this.allocatedBytes = value; }
		}

		public CounterAllocator(int startOffset)
		{
			this.nextOffset = startOffset;
		}

		public int Allocate(CoverageFile file, ulong address, int size)
		{
			int offset = this.nextOffset;
			this.ranges.Add(new CoverageRange(file, offset, size, address));
			this.nextOffset += size;
			this.AllocatedBytes += size;
			return offset;
		}

		public CoverageRange[] GetMappedRanges()
		{
			// Only ranges with a nonzero address.
			return DataExtensions.ArrayWhere<CoverageRange>(this.ranges, r => r.Address != 0);
		}
	}

	private class CoverageFile
	{
		public readonly int InfoOffset;
		public bool IsDirty;
		public readonly SourceFileInfo Info;
		public List<CoverageRange> Ranges = new List<CoverageRange>();

		public string Path
		{
			get { return this.Info.Path; }
		}

		public override string ToString()
		{
			return this.Path;
		}

		public CoverageFile(string path, int infoOffset, int index)
		{
			this.Info = new SourceFileInfo() { Path = path, Index = index };
			this.InfoOffset = infoOffset;
		}
	}

	public interface IBatchReader : IMemoryReader
	{
		void ReadMemoryBatch(MemoryRequest[] requests, int maxGapPercent);
	}

	public interface IMemoryReader
	{
		void ReadMemory(ulong address, byte[] buffer, int offset, int count);
	}

	public struct CoverageTimings
	{
		public TimeSpan CollectionTime;
		public TimeSpan UpdateTime;
	}

	public struct CoverageOptions
	{
		public int InitTimeout;
		public int ResponseTimeout;
		public int MaxChunkSize;
		public int MaxGapPercent;
	}

	public struct MemoryRequest
	{
		public ulong Address;
		public byte[] Data;
		public int Offset;
		public int Length;
		public int BufferOffset;
	}

	/// <summary>
	/// Must match the server's layout: 2 + 14 + 1008 ints, 4096 bytes in all.
	/// </summary>
	private struct SharedHeader
	{
		public int BlockOffset;
		public int Version;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
		public int[] Reserved;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1008)]
		public int[] SymbolTable;
	}

	private struct RequestHeader
	{
		public uint Flags;
		public int FileCount;
		public int DataOffset;
	}
}

public struct SourceFileInfo
{
	public string Path;
	/// <summary>
	/// Position of the file among those created, in block order.
	/// </summary>
	public int Index;

	public override string ToString()
	{
		return this.Path;
	}
}
