using System;
using System.Collections.Generic;
using System.Text;
using MeldeTia.Collections;

/// <summary>
/// Layout of the indexed object storage that IndexedStorageWriter writes and ArchiveReader2 reads.
/// An archive starts with an ArchiveHeader; the data of its object streams follows, then the table
/// of StreamDescriptors that the header points at. One stream lists the entries (an IndexHeader
/// and 32-byte EntryRecords), one holds their names (a string table), and optional hash tables
/// find entries by full path, by name only, or find directory links. All numbers are
/// little-endian.
/// </summary>
public static class StorageFormat
{
	/// <summary>"IOST" read as a little-endian number.</summary>
	public const uint Signature = 0x54534F49;
	public const int CurrentVersion = 1;

	public enum CompressionFormat : ushort
	{
		None = 0,
		GZip = 1,
		Xz = 2,
	}

	public enum ObjectStreamType : ushort
	{
		ObjectData = 1,
		ObjectDescriptorList = 2,
		StringTable = 3,
		FullPathIndex = 4,
		NameOnlyIndex = 5,
		DirectoryLinkTable = 6,
	}

	[Flags]
	public enum ArchiveFlags
	{
		None = 0,
		/// <summary>Entries are ordered as a directory tree; directories list their children.</summary>
		Sorted = 1,
		/// <summary>Some entries are links to other entries.</summary>
		HasLinks = 2,
	}

	/// <summary>Compression of a section of a sectioned file (trace files).</summary>
	public enum Compression : ushort
	{
		None = 0,
		Default = 1,
	}

	/// <summary>Encryption of a section of a sectioned file; sections are stored as they are.</summary>
	public enum Encryption : ushort
	{
		None = 0,
	}

	/// <summary>
	/// The 32 bytes at the start of an archive: signature, version, number of streams and the
	/// offset of the stream descriptor table.
	/// </summary>
	public struct ArchiveHeader
	{
		public const int Size = 32;

		public int StreamCount;
		public long TableStartOffset;

		public void Write(BinaryDataWriter writer)
		{
			writer.WriteUInt32(Signature);
			writer.WriteInt32(CurrentVersion);
			writer.WriteInt32(StreamCount);
			writer.WriteInt32(0);
			writer.WriteInt64(TableStartOffset);
			writer.WriteInt64(0);
		}

		public static ArchiveHeader Read(SeekableReader reader)
		{
			if (reader.ReadUInt32() != Signature)
				throw new Exception("Not an indexed object storage");
			int version = reader.ReadInt32();
			if (version != CurrentVersion)
				throw new Exception("Unsupported indexed object storage version: " + version);

			ArchiveHeader header = new ArchiveHeader();
			header.StreamCount = reader.ReadInt32();
			reader.ReadInt32();
			header.TableStartOffset = reader.ReadInt64();
			reader.ReadInt64();
			if (header.StreamCount < 0)
				throw new Exception("Invalid stream count: " + header.StreamCount);
			return header;
		}
	}

	/// <summary>
	/// Where one object stream lies in the archive (32 bytes in the descriptor table): its type,
	/// compression, offset, stored size and size once decompressed.
	/// </summary>
	public struct StreamDescriptor
	{
		public const int Size = 32;

		public ushort Type;
		public ushort Compression;
		public long Offset;
		public long StoredLength;
		public long UncompressedLength;

		public void Write(BinaryDataWriter writer)
		{
			writer.WriteUInt16(Type);
			writer.WriteUInt16(Compression);
			writer.WriteInt32(0);
			writer.WriteInt64(Offset);
			writer.WriteInt64(StoredLength);
			writer.WriteInt64(UncompressedLength);
		}

		public static StreamDescriptor Read(SeekableReader reader)
		{
			StreamDescriptor descriptor = new StreamDescriptor();
			descriptor.Type = reader.ReadUInt16();
			descriptor.Compression = reader.ReadUInt16();
			reader.ReadInt32();
			descriptor.Offset = reader.ReadInt64();
			descriptor.StoredLength = reader.ReadInt64();
			descriptor.UncompressedLength = reader.ReadInt64();
			return descriptor;
		}
	}

	/// <summary>
	/// The 8 bytes before the entry records of the descriptor list: the number of records and the
	/// archive flags.
	/// </summary>
	public struct IndexHeader
	{
		public const int Size = 8;

		public int Length;
		public ArchiveFlags Flags;

		public void Write(BinaryDataWriter writer)
		{
			writer.WriteInt32(Length);
			writer.WriteInt32((int)Flags);
		}

		public static IndexHeader Read(SeekableReader reader)
		{
			IndexHeader header = new IndexHeader();
			header.Length = reader.ReadInt32();
			header.Flags = (ArchiveFlags)reader.ReadInt32();
			if (header.Length < 0)
				throw new Exception("Invalid entry count: " + header.Length);
			return header;
		}
	}

	/// <summary>
	/// One entry of the archive (32 bytes). A file's contents are Length bytes at Offset of the
	/// uncompressed stream StreamIndex. A directory's children are Length records starting at
	/// record Offset. A link points at record Offset (-1 when its target is missing) and has no
	/// stream. The stream index takes the low 24 bits of the last 4 bytes, the flags the high 8.
	/// </summary>
	public struct EntryRecord
	{
		public const int Size = 32;
		const int DirectoryFlag = 1, LinkFlag = 2;
		const int NoStream = 0xFFFFFF;

		public long Offset;
		public long Length;
		public long FileTime;
		/// <summary>Position of the entry's full path in the string table.</summary>
		public int StringIndex;
		public int StreamIndex;
		public bool IsDirectory;
		public bool IsLink;

		public void Write(BinaryDataWriter writer)
		{
			if (StreamIndex >= NoStream)
				throw new Exception("Too many streams in the archive");
			int flags = (IsDirectory ? DirectoryFlag : 0) | (IsLink ? LinkFlag : 0);
			int stream = StreamIndex < 0 ? NoStream : StreamIndex;

			writer.WriteInt64(Offset);
			writer.WriteInt64(Length);
			writer.WriteInt64(FileTime);
			writer.WriteInt32(StringIndex);
			writer.WriteInt32(stream | (flags << 24));
		}

		public static EntryRecord Read(byte[] buffer, int offset)
		{
			EntryRecord record = new EntryRecord();
			record.Offset = BitConverter.ToInt64(buffer, offset);
			record.Length = BitConverter.ToInt64(buffer, offset + 8);
			record.FileTime = BitConverter.ToInt64(buffer, offset + 16);
			record.StringIndex = BitConverter.ToInt32(buffer, offset + 24);
			int last = BitConverter.ToInt32(buffer, offset + 28);
			int stream = last & NoStream;
			int flags = (last >> 24) & 0xFF;
			record.StreamIndex = stream == NoStream ? -1 : stream;
			record.IsDirectory = (flags & DirectoryFlag) != 0;
			record.IsLink = (flags & LinkFlag) != 0;
			return record;
		}
	}

	/// <summary>
	/// One record of a hash table (8 bytes): the hash of a path and the entry it belongs to.
	/// </summary>
	public struct BucketEntry
	{
		public const int Size = 8;

		public uint Hash;
		public int TargetIndex;

		/// <summary>Appends the record to a bucket being built.</summary>
		public void Pack(CompactArray<byte> bucket)
		{
			byte[] bytes = new byte[Size];
			BitConverter.GetBytes(Hash).CopyTo(bytes, 0);
			BitConverter.GetBytes(TargetIndex).CopyTo(bytes, 4);
			bucket.AddRange(bytes);
		}

		public static BucketEntry Read(byte[] data, int offset)
		{
			return new BucketEntry { Hash = BitConverter.ToUInt32(data, offset), TargetIndex = BitConverter.ToInt32(data, offset + 4) };
		}
	}

	/// <summary>
	/// FNV-1a hash of the UTF-8 bytes of a normalized path; the hash tables are keyed by it.
	/// </summary>
	public static uint ComputeHash(string path)
	{
		uint hash = 2166136261;
		foreach (byte b in Encoding.UTF8.GetBytes(path ?? ""))
		{
			hash ^= b;
			hash *= 16777619;
		}
		return hash;
	}

	/// <summary>
	/// The form paths are stored and looked up in: forward slashes, no leading or trailing slash,
	/// no empty, "." or ".." components ("/a\b/../c/" becomes "a/c"). A ".." above the root is
	/// dropped.
	/// </summary>
	public static string NormalizePath(string path)
	{
		if (path == null)
			return null;

		List<string> parts = new List<string>();
		foreach (string part in path.Split('/', '\\'))
		{
			if (part.Length == 0 || part == ".")
				continue;
			if (part == "..")
			{
				if (parts.Count > 0)
					parts.RemoveAt(parts.Count - 1);
				continue;
			}
			parts.Add(part);
		}
		return string.Join("/", parts);
	}
}
