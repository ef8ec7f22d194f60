using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

// The format of UNIX static library files is poorly documented, so here's the TLDR:
// 1. First eight bytes: "!<arch>\n" identifying the file magic.
// 2. Then the file contains pairs of file header (MemberHeader) descriptors and raw file data.
//    The size of the raw file data is stored as a decimal ASCII string at offset 48 and FileName is at offset 0.

public partial class ArchiveReader : IDisposable
{
	private readonly bool isArchive;
	public bool IsArchive { get => isArchive; }

	public struct MemberHeader
	{
		public string Name;
		public long DataOffset;
		public long Size;
		public long EndOffset => DataOffset + Size;
		public uint Signature;
	}


	private int firstMemberOffset = 0;
	private readonly Stream stream;
	private const string Magic = "!<arch>\n";	//Hard-coded magic in the header
	/// <summary>
	/// Member headers are 60 bytes, and data starts right after them.
	/// </summary>
	private const int HeaderSize = 60;	//Length of MemberHeader as per https://docs.oracle.com/cd/E36784_01/html/E36880/ar-1.html

	public ArchiveReader(Stream a)
	{
		a.Position = 0;
		stream = a;
		byte[] signature = new byte[Magic.Length];
		// A file without the magic yields no members, because the first offset stays 0 and
		// IsArchive stays false.
		if (a.Read(signature, 0, signature.Length) != signature.Length || !signature.SequenceEqual(Encoding.ASCII.GetBytes(Magic)))
		{
			return;
		}
		firstMemberOffset = Magic.Length;
		isArchive = true;
	}

	public static bool IsArchiveHeader(byte[] a)
	{
		if (a.Length < Magic.Length)
		{
			return false;
		}
		return a.Take(Magic.Length).SequenceEqual(Encoding.ASCII.GetBytes(Magic));
	}
	public ArchiveReader(string a) : this(File.Open(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
	{
	}

	private Stream OpenMemberStream(long b, long a)
	{
		return new BoundedStream(stream, b, a, "archive member", false);
	}
	private MemberHeader ReadHeader(long a)
	{
		// Members start on even offsets, so an odd end offset is padded by one byte.
		if ((a & 1L) == 1L)
		{
			a++;
		}
		stream.Position = a;
		// Four bytes past the header are read to peek at the member's first word. The read only
		// has to reach the header size.
		byte[] data = new byte[64];
		if (stream.Read(data, 0, data.Length) < HeaderSize)
		{
			throw new Exception("Failed to read archive header at offset " + a);
		}
		return new MemberHeader
		{
			Name = Encoding.UTF8.GetString(data, 0, 16).Trim(),
			DataOffset = a + HeaderSize,
			Size = int.Parse(Encoding.UTF8.GetString(data, 48, 10).Trim()),
			Signature = BitConverter.ToUInt32(data, HeaderSize)
		};
	}
	public struct ArchiveMember
	{
		public ArchiveReader archive;
		public MemberHeader header;
		public bool HasElfSignature => header.Signature == 0x464C457FU;

		public Stream OpenStream() => archive.OpenMemberStream(header.DataOffset, header.Size);
		public override string ToString()
		=> header.Name;
	}
	public IEnumerable<ArchiveMember> Members
	{
		get
		{
			long offset = firstMemberOffset;
			// Iteration is lazy and seeks the shared stream, so only one enumeration should run at
			// a time.
			while (offset < stream.Length)
			{
				MemberHeader header = ReadHeader(offset);
				yield return new ArchiveMember()
				{
					archive = this,
					header = header
				};
				offset = header.EndOffset + (header.EndOffset & 1L);
			}
		}
	}
	public void Dispose()
	{
		stream.Dispose();
	}
}
