/*
 * Keeps a sampled call tree in memory, writes it as a flat binary table, and reads such tables
 * back lazily from disk. Save flattens the tree with EnumChildren so that every sibling group is
 * contiguous and each record points at its first child, after a fixed header of counts and totals.
 * Reader parses the header once, checks the stream length against it, and then hands out Node
 * objects that seek to and read their own record only when a property is first asked for. Streams
 * of version 3 replace the first-child pointer with an offset into a trailing relation block of
 * compressed child, caller and context index lists, which Node and PseudoNode expose as tree
 * entries.
 */
using MeldeTia.Tools;
using LanlaLix;
using LanlaLix.Logic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Holds the live tree under RootNode; the two Root counters supply the totals reported through
/// CallTreeData and written into the saved header.
/// </summary>
public class CallTreeProfile : CallTreeData
{
	public readonly IAddressResolver AddressInfos;
	public long RootSampleCount;
	public long RootApplicationTime;
	/// <summary>
	/// Save always writes version 2; Reader also accepts version 1 and the streaming version 3,
	/// which adds list indexes, a main function node and a relation block size to the header.
	/// </summary>
	private const int SerializationVersion = 2;
	private const int VersionWithStreaming = 3;
	public CallTreeNode RootNode = new CallTreeNode();

	public CallTreeProfile(IAddressResolver addressInfos)
	{
		AddressInfos = addressInfos;
	}

	long CallTreeData.TotalSampleCount => RootSampleCount;
	long CallTreeData.TotalApplicationTime => RootApplicationTime;

	public IEnumerable<ICallTreeNode> GetNodeList()
	{
		// Children are wrapped and copied into an array while the profile is locked, so the caller
		// iterates a snapshot rather than the live Children collection.
		lock (this)
		{
			return CollectionUtilities.ToArray(CollectionUtilities.Select(RootNode.Children, new CollectionUtilities.Projection<KeyValuePair<string, CallTreeNode>, CallTreeNodeWrapper>(WrapNode)));
		}
	}

	public void Reset()
	{
		RootNode = new CallTreeNode();
		RootSampleCount = 0;
	}

	public void Save(Stream s, bool wantInstrumentationData)
	{
		// Records are collected first because the header needs the total record count and the
		// top-level range before any record is written.
		List<NodeRecord> serialized = new List<NodeRecord>();
		int topLevelIndex, topLevelCount;
		EnumChildren(RootNode.Children.Values, serialized, out topLevelIndex, out topLevelCount);

		// Header layout, 36 bytes: version, flags, application time, sample count, record count,
		// first top-level index, top-level count; Reader reads the same fields in this order.
		s.Write(BitConverter.GetBytes(SerializationVersion), 0, 4);
		var flags = StorageFlags.None;
		if (wantInstrumentationData)
			flags |= StorageFlags.HasInstrumentationData2;
		s.Write(BitConverter.GetBytes((int)flags), 0, 4);

		s.Write(BitConverter.GetBytes(RootApplicationTime), 0, 8);
		s.Write(BitConverter.GetBytes(RootSampleCount), 0, 8);

		s.Write(BitConverter.GetBytes(serialized.Count), 0, 4);
		s.Write(BitConverter.GetBytes(topLevelIndex), 0, 4);
		s.Write(BitConverter.GetBytes(topLevelCount), 0, 4);

		foreach (var e in serialized)
		{
			// The top bit of the 64-bit address carries the interrupt or line flag, and Reader
			// masks it off again, so stored addresses must fit in 63 bits.
			ulong address = e.Id;
			if (e.IsInterrupt)
				address |= 0x8000000000000000UL;
			s.Write(BitConverter.GetBytes(address), 0, 8);
			// Each record is 24 bytes, or 40 when the two time fields follow; Reader derives the
			// same size from the flags word.
			s.Write(BitConverter.GetBytes(e.InclusiveSamples2), 0, 4);
			s.Write(BitConverter.GetBytes(e.ExclusiveSamples2), 0, 4);
			s.Write(BitConverter.GetBytes(e.ChildCount), 0, 4);
			s.Write(BitConverter.GetBytes(e.FirstChildIndex), 0, 4);
			if (wantInstrumentationData)
			{
				s.Write(BitConverter.GetBytes(e.ExclusiveTime2), 0, 8);
				s.Write(BitConverter.GetBytes(e.InclusiveTime2), 0, 8);
			}
		}
	}

	/// <summary>
	/// Appends all nodes of one sibling group contiguously, then recurses into each so that its
	/// children land after the whole group. Example: root children A and B, A with child C, B with
	/// D and E gives records A,B,C,D,E; A gets first index 2 and count 1, B gets 3 and 2, and the
	/// top-level range is 0 and 2.
	/// </summary>
	private void EnumChildren(IEnumerable<CallTreeNode> nodes, List<NodeRecord> serialized,
		out int firstIndex, out int childCount)
	{
		firstIndex = serialized.Count;
		foreach (var child in nodes)
		{
			serialized.Add(new NodeRecord()
				{
					InclusiveSamples2 = child.CallCount,
					ExclusiveSamples2 = child.Depth,
					Id = child.Address,
					IsInterrupt = (child.NodeType == CallTreeNodeType.InterruptHandler) || (child.NodeType == CallTreeNodeType.Line),
					ChildCount = child.Children.Count,
					InclusiveTime2 = child.SelfTime,
					ExclusiveTime2 = child.TotalTime
				});
		}

		// NodeRecord is a struct, so each record is copied out, the recursive call fills its
		// FirstChildIndex and ChildCount, and the copy is stored back; without the write-back the
		// indexes would be lost.
		childCount = 0;
		foreach (var child in nodes)
		{
			var ser = serialized[firstIndex + childCount];
			EnumChildren(child.Children.Values, serialized, out ser.FirstChildIndex, out ser.ChildCount);
			serialized[firstIndex + childCount] = ser;
			childCount++;
		}
	}

	private CallTreeNodeWrapper WrapNode(KeyValuePair<string, CallTreeNode> pair)
	{
		return new CallTreeNodeWrapper(this, pair.Value);
	}

	/// <summary>
	/// Exposes an in-memory CallTreeNode as ICallTreeNode; Info is resolved on every access rather
	/// than cached.
	/// </summary>
	private class CallTreeNodeWrapper : ICallTreeNode
	{
		private CallTreeProfile _Profile;
		private CallTreeNode _Node;

		public CallTreeNodeWrapper(CallTreeProfile profile, CallTreeNode node)
		{
			_Profile = profile;
			_Node = node;
		}

		public int ExclusiveSamples => _Node.Depth;
		public bool HasChildren => _Node.Children != null && _Node.Children.Count > 0;
		public CallTreeNodeType Type => _Node.NodeType;
		public int InclusiveSamples => _Node.CallCount;
		public AddressInfo Info => _Profile.AddressInfos.ResolveAddress(_Node.Address);
		public string UniqueID => _Node.Address.ToString();
		public long InclusiveTime => _Node.SelfTime;
		public long ExclusiveTime => _Node.TotalTime;

		public IEnumerable<ICallTreeNode> GetChildren()
		{
			// Locks the same profile object as GetNodeList, so child lists are also copied as
			// snapshots.
			lock (_Profile)
			{
				return CollectionUtilities.ToArray(CollectionUtilities.Select(_Node.Children, new CollectionUtilities.Projection<KeyValuePair<string, CallTreeNode>, CallTreeNodeWrapper>(WrapNode)));
			}
		}

		private CallTreeNodeWrapper WrapNode(KeyValuePair<string, CallTreeNode> pair)
		{
			return new CallTreeNodeWrapper(_Profile, pair.Value);
		}
	}

	public class MainFunctionListType : INodeFilter
	{
	}

	public class FilteredListType : INodeFilter
	{
		public string FunctionFilter;
	}

	/// <summary>
	/// Reads one call tree stored at a given offset and length inside a FileStream; every record or
	/// relation read seeks first, so the stream position left between calls does not matter.
	/// </summary>
	public class Reader : ICallTreeNodeProvider, CallTreeData
	{
		FileStream _Stream;
		readonly IAddressResolver _AddressInfoStore;
		readonly ulong _NRBOffset;
		/// <summary>
		/// The relation block size is only read from version 3 headers, so versions 1 and 2 never
		/// report a relation block.
		/// </summary>
		public bool HasNRB { get { return _NRBSize != 0; } }
		readonly ulong _NRBSize;
		public bool HasNoInclusiveSamples { get; }


		int _TotalNodeCount;
		uint _NodeSize;
		readonly ulong _NodeStreamOffset;
		readonly int _FirstTopLevelNode;
		readonly int _TopLevelNodeCount;
		readonly int _FirstFullListNode;
		readonly int _FullListNodeCount;
		int _MainFunctionNode;
		public bool _MergeSingle0xNodes { get; }

		public Reader(FileStream stream, ulong offset, ulong length, IAddressResolver store, bool mergeSingle0xNodes)
		{
			_Stream = stream;
			_AddressInfoStore = store;
			this._MergeSingle0xNodes = mergeSingle0xNodes;

			// Header is sized for the largest layout, the streaming one: nine ints and two longs.
			// Shorter versions use only part of it; header.Position records how much.
			byte[] data = new byte[9 * 4 + 2 * 8];

			// At least 52 bytes must be readable from offset even for the shorter version 1 and 2
			// headers, or the constructor throws.
			stream.Seek((long)offset, SeekOrigin.Begin);
			if (stream.Read(data, 0, data.Length) != data.Length)
				throw new Exception("Failed to read function tree stream header");

			ArchiveSource header = new ArchiveSource(data, 0);

			var flags = StorageFlags.None;

			// Version 1 has no flags word or application time, so its header is version, sample
			// count and three node ints, 24 bytes, and every flag stays clear.
			var version = header.ReadInt();
			if (version == SerializationVersion || version == VersionWithStreaming)
			{
				flags = (StorageFlags)header.ReadInt();
				HasInstrumentationData = (flags & StorageFlags.HasInstrumentationData2) != 0;
				HasInstrumentedLines = ((flags & StorageFlags.HasInstrumentedLines2) != 0);
				TotalApplicationTime = header.ReadLong();
				HasNoInclusiveSamples = (flags & StorageFlags.NoInclusiveSamples) != 0;
			}
			else if (version != 1)
				throw new Exception("Function tree format version mismatch");

			TotalSampleCount = header.ReadLong();


			_TotalNodeCount = header.ReadInt();
			_FirstTopLevelNode = header.ReadInt();
			_TopLevelNodeCount = header.ReadInt();

			if (version == VersionWithStreaming)
			{
				_FirstFullListNode = header.ReadInt();
				_FullListNodeCount = header.ReadInt();
				_MainFunctionNode = header.ReadInt();
				this._NRBSize = (uint)header.ReadInt();
			}

			// Record size is the 8-byte id plus optional parts; e.g. version 3 with no inclusive
			// samples, instrumentation data and a relation block gives 8 + 4 + 16 + 4 = 32 bytes.
			_NodeSize = 8;

			if (HasNoInclusiveSamples)
				_NodeSize += 4;
			else
				_NodeSize += 8;

			if (HasInstrumentationData)
				_NodeSize += 4 * 4;

			if (HasNRB)
				_NodeSize += 4;
			else
				_NodeSize += 8;

			// header.Position is how many bytes the header actually used (24, 36 or 52), so the
			// node table starts right after it.
			_NodeStreamOffset = offset + (ulong)header.Position;

			// The relation block follows the last record; 10 records of 32 bytes after a 52-byte
			// header put it at offset + 372.
			if (version == VersionWithStreaming)
				_NRBOffset = _NodeStreamOffset + (ulong)_TotalNodeCount * _NodeSize;

			// For example, a version 2 stream with 3 records of 24 bytes must be exactly 36 + 72 =
			// 108 bytes long.
			if ((ulong)length != (ulong)_TotalNodeCount * _NodeSize + (uint)header.Position + _NRBSize)
				throw new Exception("Function tree stream size mismatch");
		}

		public long TotalSampleCount { get; }
		public long TotalApplicationTime { get; }
		public bool HasInstrumentationData { get; }
		public bool HasInstrumentedLines { get; private set; }

		/// <summary>
		/// Seeks to the fixed-size record and decodes fields in the order Save writes them; fields
		/// absent from this layout keep whatever value entry already held.
		/// </summary>
		void ReadNodeByIndex(int index, ref NodeRecord entry)
		{
			if (index < 0 || index >= _TotalNodeCount)
				throw new Exception($"Invalid node index: {index}. Expected a value in range [0, {_TotalNodeCount})");

			_Stream.Seek((long)_NodeStreamOffset + (long)index * (long)_NodeSize, SeekOrigin.Begin);

			var buffer = new byte[_NodeSize];
			if (_Stream.Read(buffer, 0, (int)_NodeSize) != (long)_NodeSize)
				throw new Exception("Failed to read node record at index " + index);

			var reader = new ArchiveSource(buffer, 0);
			entry.Id = reader.ReadULong();
			if ((entry.Id & 0x8000000000000000UL) != 0)
			{
				entry.Id &= 0x7FFFFFFFFFFFFFFFUL;
				entry.IsInterrupt = true;
			}
			if (!HasNoInclusiveSamples)
				entry.InclusiveSamples2 = reader.ReadInt();
			entry.ExclusiveSamples2 = reader.ReadInt();
			entry.ChildCount = reader.ReadInt();
			// With a relation block, the ChildCount field holds the node's byte offset into that
			// block rather than a count, and no first-child index is stored.
			if (!HasNRB)
				entry.FirstChildIndex = reader.ReadInt();

			if (HasInstrumentationData)
			{
				entry.ExclusiveTime2 = reader.ReadLong();
				entry.InclusiveTime2 = reader.ReadLong();
			}
		}

		public IEnumerable<ICallTreeNode> GetNodeList()
		{
			// Top-level nodes are created lazily as the sequence is enumerated, with extended mode
			// off so no caller or context pseudo-nodes appear under them.
			for (int i = 0; i < _TopLevelNodeCount; i++)
				yield return new Node(this, _FirstTopLevelNode + i, false);
		}

		public Node GetNodeByIndex(int index, bool extendedMode = true)
		{
			return new Node(this, index, extendedMode);
		}


		/// <summary>
		/// Decodes index lists from the relation block starting at the stream's current position,
		/// so it must be created right after seeking to an entry.
		/// </summary>
		private class CachedNRBReader
		{
			FileStream _Stream;
			int _CachedDataOffset;
			byte[] _CachedData = new byte[0];

			public CachedNRBReader(FileStream stream)
			{
				_Stream = stream;
			}

			byte ReadByte()
			{
				// Refills a 512-byte buffer from the stream when it is used up, trims it to what
				// was read and throws on a zero-byte read; the stream can thus end up to 511 bytes
				// past the last byte consumed.
				if (_CachedDataOffset >= _CachedData.Length)
				{
					_CachedData = new byte[512];

					int sizeRead = _Stream.Read(_CachedData, 0, _CachedData.Length);
					Array.Resize(ref _CachedData, sizeRead);

					_CachedDataOffset = 0;

					if (sizeRead == 0)
						throw new Exception("Reached end of file");

				}
				return _CachedData[_CachedDataOffset++];
			}

			/// <summary>
			/// Decodes a signed little-endian base-128 value: 7 bits per byte, high bit set on
			/// every byte but the last. Example: bytes 0x80 0x01 give 128.
			/// </summary>
			int ReadSLEB128()
			{
				int result = 0;
				int shift = 0;
				while (true)
				{
					byte b = ReadByte();

					result |= (b & 0x7f) << shift;

					if ((b & 0x80) == 0)
						break;

					shift += 7;
				}

				// The sign is bit 6 of the last group; a single byte 0x7F sets it and becomes -1,
				// while 0x3F stays 63.
				if ((result & (1 << (shift + 6))) != 0) //extend sign
					result |= ~((1 << (shift + 6)) - 1);

				return result;
			}

			/// <summary>
			/// The header's low bit picks the encoding and header &gt;&gt; 1 is the count. Header 6
			/// followed by 10 gives the range [10, 11, 12]; header 7 followed by deltas 5, 1, 2
			/// gives [5, 6, 8]; header 0 or 1 gives an empty array.
			/// </summary>
			public uint[] ReadArrayOfIndicies()
			{
				int header = ReadSLEB128();

				if ((header & ~1) == 0)
					return new uint[0];

				uint[] result = new uint[header >> 1];

				if ((header & 1) != 0)
				{
					int value = 0;
					for (int i = 0; i < result.Length; i++)
					{
						value += ReadSLEB128();
						result[i] = (uint)value;
					}
				}
				else //Optimize for a simple range sequence
				{
					int firstValue = ReadSLEB128();
					for (int i = 0; i < result.Length; i++)
						result[i] = (uint)(firstValue + i);
				}
				return result;
			}
		}

		public IEnumerable<ICallTreeNode> GetNodeList(object listType)
		{
			// A zero first index or zero count means the stream has no full list, so filtered
			// requests fall through to the top-level nodes.
			if (_FirstFullListNode != 0 && _FullListNodeCount != 0)
				if (listType is FilteredListType fls)
				{
					if (_FullNodeList == null)
					{
						// The full list is built once and reused; its nodes are in extended mode
						// and load their records only when read.
						_FullNodeList = new List<Node>();
						for (int i = 0; i < _FullListNodeCount; i++)
							_FullNodeList.Add(new Node(this, _FirstFullListNode + i, true));
					}

					// A null or empty filter returns every node of the full list; otherwise the
					// filter is applied lazily on enumeration.
					if (!fls.FunctionFilter.IsNullOrEmpty())
						return _FullNodeList.Where(n => n.MatchesFilter(fls.FunctionFilter)).Cast<ICallTreeNode>();
					else
						return _FullNodeList.Cast<ICallTreeNode>();
				}

			// Zero serves as "no main function" here and in HasMainFunction; any other list type
			// gets the top-level nodes.
			if (_MainFunctionNode != 0 && listType is MainFunctionListType)
				return new ICallTreeNode[] { new Node(this, _MainFunctionNode, false) };
			return GetNodeList();
		}
		public bool HasMainFunction => _MainFunctionNode != 0;
		List<Node> _FullNodeList;

		/// <summary>
		/// Seeks to the node's entry and reads the child, caller and context lists in that order
		/// with a fresh buffered reader, then checks every index against the node count.
		/// </summary>
		RelationsBlock ReadNRBEntryAtOffset(int offset)
		{
			if (offset < 0 || (uint)offset >= _NRBSize)
				throw new Exception(string.Format("NRB offset for node is outside the Node Relation Block ({0} > {1})", offset, _NRBSize));
			_Stream.Seek((long)_NRBOffset + offset, SeekOrigin.Begin);

			CachedNRBReader reader = new CachedNRBReader(_Stream);

			var result = new RelationsBlock() { ChildIndexes = reader.ReadArrayOfIndicies(), CallerIndexes = reader.ReadArrayOfIndicies(), ContextIndexes = reader.ReadArrayOfIndicies() };
			ValidateNodeIndexList(ref result.ChildIndexes);
			ValidateNodeIndexList(ref result.CallerIndexes);
			ValidateNodeIndexList(ref result.ContextIndexes);
			return result;
		}

		void ValidateNodeIndexList(ref uint[] nodes)
		{
			if (nodes == null)
				return;
			for (int i = 0; i < nodes.Length; i++)
				if (nodes[i] >= _TotalNodeCount)
					throw new Exception($"Invalid child node index {nodes[i]} >= {_TotalNodeCount} at index {i}");
		}

		/// <summary>
		/// Walks upward through the first caller of each node for at most 100 steps, pushing each
		/// node's id; when a node has exactly one context, that context node's id is pushed
		/// instead. Stack.ToArray returns pop order, so the result runs from the outermost caller
		/// found down to the starting node.
		/// </summary>
		public string[] GetNodeStack(int nodeIndex)
		{
			var stack = new Stack<string>();
			for (int iteration = 0; iteration < 100; iteration++) //Just to avoid potential infinite loops
			{
				var node = GetNodeByIndex(nodeIndex);
				var nrb = node.GetRelationsBlock();
				if (nrb.ContextIndexes?.Length == 1)
					node = GetNodeByIndex((int)nrb.ContextIndexes[0]);

				var callers = nrb.CallerIndexes;
				stack.Push(node.UniqueID);
				if (callers == null || callers.Length == 0)
					break;
				nodeIndex = (int)callers[0];
			}

			return stack.ToArray();
		}

		/// <summary>
		/// Labels a group of caller or context indexes as one tree entry; its sample and time
		/// properties stay zero, and its children are real nodes built from the stored indexes.
		/// </summary>
		private class PseudoNode : ICallTreeNode
		{
			private Node _Node;
			private uint[] _Indicies;
			public PseudoNode(Node node, string text, uint[] indexes)
			{
				this._Node = node;
				this._Indicies = indexes;
				this.UniqueID = node.UniqueID + text;
				Info = new AddressInfo() { FunctionName = text };
				HasChildren = true;
				Type = CallTreeNodeType.RelationsEntry;
			}

			public string UniqueID { get; }
			public AddressInfo Info { get; }
			public CallTreeNodeType Type { get; }
			public int InclusiveSamples { get; }
			public int ExclusiveSamples { get; }
			public long InclusiveTime { get; }
			public long ExclusiveTime { get; }
			public bool HasChildren { get; }

			public IEnumerable<ICallTreeNode> GetChildren() => _Node.GetExplicitChildren(_Indicies);
		}

		/// <summary>
		/// Refers to a record by index only; the record and, when present, its relation entry are
		/// read on first use and then kept.
		/// </summary>
		public class Node : ICallTreeNode
		{
			NodeRecord _Entry;
			bool _EntryLoaded;
			Reader _Reader;
			public readonly int Index;
			RelationsBlock _NRBEntry;
			bool _IsExtendedMode;

			private bool HasNRB => _Reader.HasNRB;

			public Node(Reader reader, int nodeIndex, bool isExtendedMode)
			{
				this._Reader = reader;
				this.Index = nodeIndex;
				this._IsExtendedMode = isExtendedMode;
			}
			void ProvideEntry()
			{
				// Loads at most once per Node; the relation entry is located through the offset
				// stored in ChildCount.
				if (!_EntryLoaded)
				{
					_Reader.ReadNodeByIndex(Index, ref _Entry);
					if (HasNRB)
						_NRBEntry = _Reader.ReadNRBEntryAtOffset(_Entry.ChildCount);
					_EntryLoaded = true;
				}
			}

			public int ExclusiveSamples { get { ProvideEntry(); return _Entry.ExclusiveSamples2; } }
			public bool HasChildren
			{
				get
				{
					ProvideEntry();
					if (_IsExtendedMode)
						return true; //We can provide pseudonodes for callers/contexts
					// Outside extended mode, children come from the relation block's child list
					// when present, otherwise from the stored count.
					if (HasNRB)
						return (_NRBEntry.ChildIndexes?.Length ?? 0) != 0;
					else
						return _Entry.ChildCount != 0;
				}
			}

			public int InclusiveSamples { get { ProvideEntry(); return _Entry.InclusiveSamples2; } }
			/// <summary>
			/// Address resolution is cached per Node, so repeated Info reads call the resolver
			/// once.
			/// </summary>
			AddressInfo? _CachedAddressInfo;
			public AddressInfo Info
			{
				get
				{
					if (!_CachedAddressInfo.HasValue)
					{
						ProvideEntry();
						_CachedAddressInfo = _Reader._AddressInfoStore.ResolveAddress(_Entry.Id);
					}
					return _CachedAddressInfo.Value;
				}
			}
			public CallTreeNodeType Type
			{
				get
				{
					ProvideEntry();
					if (_Entry.Id == 0x7FFFFFFDUL)
						return CallTreeNodeType.PseudoEntry;
					// The same stored flag bit means interrupt handler when instrumentation data
					// exists without instrumented lines, and a source line otherwise.
					if (_Reader.HasInstrumentationData && !_Reader.HasInstrumentedLines)
						return !_Entry.IsInterrupt ? CallTreeNodeType.Function : CallTreeNodeType.InterruptHandler;
					else
						return !_Entry.IsInterrupt ? CallTreeNodeType.Function : CallTreeNodeType.Line;
				}
			}
			public string UniqueID { get { ProvideEntry(); return _Entry.Id.ToString(); } }
			public long InclusiveTime { get { ProvideEntry(); return _Entry.InclusiveTime2; } }
			public long ExclusiveTime { get { ProvideEntry(); return _Entry.ExclusiveTime2; } }

			public IEnumerable<ICallTreeNode> GetExplicitChildren(uint[] indexes)
			{
				foreach (var idx in indexes)
					yield return new Node(_Reader, (int)idx, _IsExtendedMode);
			}

			/// <summary>
			/// With a relation block, extended mode lists a "[called from]" entry and a context
			/// entry before the real children; without one, children are the contiguous records
			/// starting at FirstChildIndex.
			/// </summary>
			public IEnumerable<ICallTreeNode> GetChildren()
			{
				var result = new List<ICallTreeNode>();
				ProvideEntry();
				if (HasNRB)
				{
					if (_IsExtendedMode && _NRBEntry.CallerIndexes?.Length > 0)
						result.Add(new PseudoNode(this, "[called from]", _NRBEntry.CallerIndexes));

					if(_IsExtendedMode && (_NRBEntry.ContextIndexes?.Length ?? 0) > 0)
						result.Add(new PseudoNode(this, _NRBEntry.ContextIndexes.Length == 1 ? "[totals]" : "[all contexts]", _NRBEntry.ContextIndexes));

					if (_NRBEntry.ChildIndexes != null)
					{
						foreach (var idx in _NRBEntry.ChildIndexes)
						{
							var node = new Node(_Reader, (int)idx, _IsExtendedMode);
							// A child whose name starts with "0x" and that has exactly one child
							// is replaced by that child; only one level is collapsed.
							if (_Reader._MergeSingle0xNodes)
								if (node.Info.FunctionName?.StartsWith("0x") ?? false)
								{
									var relations = node.GetRelationsBlock();
									if (relations.ChildIndexes?.Length == 1)
									{
										//Account for cases where address info has mappings for a specific function at an address, but not for the functions it jumps to
										node = new Node(_Reader, (int)relations.ChildIndexes[0], _IsExtendedMode);
									}
								}
							result.Add(node);
						}
					}
				}
				else
				{
					for (int i = 0; i < _Entry.ChildCount; i++)
						result.Add(new Node(_Reader, _Entry.FirstChildIndex + i, _IsExtendedMode));
				}
				return result;
			}

			public bool MatchesFilter(string filter)
			{
				// A null FunctionName makes the comparison null != -1, which is true, so such
				// nodes pass every filter.
				return Info.FunctionName?.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) != -1;
			}

			/// <summary>
			/// Line nodes show only their time; other nodes prefix the ExclusiveSamples2 count as
			/// calls. The time is scaled against maxTime, or the total application time when none
			/// is given.
			/// </summary>
			public string BuildAnnotationLine(ProfilerReportFile file, long? maxTime = null)
			{
				ProvideEntry();
				if (Type == CallTreeNodeType.Line)
					return file.FormatTimeSpan(_Entry.InclusiveTime2, maxTime ?? _Reader.TotalApplicationTime, false);
				else
					return $"{_Entry.ExclusiveSamples2} calls, " + file.FormatTimeSpan(_Entry.InclusiveTime2, maxTime ?? _Reader.TotalApplicationTime, false);
			}

			/// <summary>
			/// Without a relation block this returns the default struct, whose three arrays are
			/// null.
			/// </summary>
			public RelationsBlock GetRelationsBlock()
			{
				ProvideEntry();
				return _NRBEntry;
			}
		}
	}

	/// <summary>
	/// Decoded lists for one node; read lists are never null, though they may be empty.
	/// </summary>
	public struct RelationsBlock
	{
		public uint[] ChildIndexes;
		public uint[] CallerIndexes;
		public uint[] ContextIndexes;
	}

	/// <summary>
	/// Bit values of the header flags word; Save only ever sets HasInstrumentationData2.
	/// </summary>
	[Flags]
	private enum StorageFlags
	{
		None = 0,
		HasInstrumentationData2 = 1,
		HasInstrumentedLines2 = 2,
		NoInclusiveSamples = 4
	}

	/// <summary>
	/// One flattened node as stored; in streams with a relation block, ChildCount holds the offset
	/// of the node's entry in that block.
	/// </summary>
	private struct NodeRecord
	{
		public ulong Id;
		public bool IsInterrupt;
		public int ExclusiveSamples2;
		public int InclusiveSamples2;
		public int FirstChildIndex;
		public int ChildCount;
		public long InclusiveTime2;
		public long ExclusiveTime2;
	}
}
