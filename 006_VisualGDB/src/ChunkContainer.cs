using System;
using System.IO;

/// <summary>
/// A pack file (see KernelPackStore) opened to read its sections, as a recorded trace is read
/// back: a section of a kind is asked for (TryGetChunk, or GetChunk when it must be there) and then read whole
/// (ReadAll) or as a stream (OpenStream). A section can also be rewritten in place through a writable stream;
/// the pack is then reopened for writing and the new contents replace the section when the
/// stream is closed.
/// </summary>
public class ChunkContainer<TKind> : IDisposable where TKind : struct
{
	readonly string _Path;
	readonly object _Lock = new object();
	KernelPackStore<TKind> _Store;
	bool _Writable;

	public ChunkContainer(string path)
	{
		_Path = path ?? throw new ArgumentNullException(nameof(path));
		_Store = new KernelPackStore<TKind>(path, true);
	}

	public string FilePath => _Path;

	/// <summary>The section of the given kind; null when the file has none.</summary>
	public Chunk TryGetChunk(TKind kind)
	{
		lock (_Lock)
			return _Store.GetStreamSize(kind) < 0 ? null : new Chunk(this, kind);
	}

	/// <summary>The section of the given kind; a file without it is reported with <paramref name="errorMessage"/>.</summary>
	public Chunk GetChunk(TKind kind, string errorMessage)
	{
		return TryGetChunk(kind) ?? throw new Exception(errorMessage + " in " + _Path);
	}

	Stream OpenForReading(TKind kind)
	{
		lock (_Lock)
			return _Store.OpenSection(kind) ?? throw new Exception(_Path + " contains no " + kind + " section");
	}

	/// <summary>Replaces the contents of the section, switching the pack to writing first.</summary>
	void Replace(TKind kind, byte[] contents)
	{
		lock (_Lock)
		{
			if (!_Writable)
			{
				_Store.Dispose();
				_Store = new KernelPackStore<TKind>(_Path, false);
				_Writable = true;
			}
			using (var output = _Store.ReopenSection(kind))
				output.Write(contents, 0, contents.Length);
			_Store.Flush();
		}
	}

	public void Dispose()
	{
		lock (_Lock)
			_Store?.Dispose();
	}

	public override string ToString() => _Path;

	/// <summary>One section of the file.</summary>
	public class Chunk
	{
		readonly ChunkContainer<TKind> _Owner;
		public readonly TKind Kind;

		internal Chunk(ChunkContainer<TKind> owner, TKind kind)
		{
			_Owner = owner;
			Kind = kind;
		}

		/// <summary>
		/// The whole contents of the section. <paramref name="resolver"/> is for packs whose
		/// sections refer to outside data; the sections of a trace file hold their data
		/// themselves and are read without one.
		/// </summary>
		public byte[] ReadAll(IResolver resolver)
		{
			using (var stream = _Owner.OpenForReading(Kind))
			{
				var result = new MemoryStream();
				stream.CopyTo(result);
				return result.ToArray();
			}
		}

		/// <summary>
		/// A seekable stream over the section. A writable one starts with the section's contents;
		/// what it holds when it is closed becomes the section's new contents.
		/// </summary>
		public Stream OpenStream(IResolver resolver, bool writable)
		{
			if (!writable)
				return _Owner.OpenForReading(Kind);
			var buffer = new RewriteStream(this);
			var contents = ReadAll(resolver);
			buffer.Write(contents, 0, contents.Length);
			buffer.Position = 0;
			return buffer;
		}

		internal void Replace(byte[] contents) => _Owner.Replace(Kind, contents);

		public override string ToString() => Kind.ToString();
	}

	class RewriteStream : MemoryStream
	{
		readonly Chunk _Chunk;
		bool _Closed;

		public RewriteStream(Chunk chunk)
		{
			_Chunk = chunk;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !_Closed)
			{
				_Closed = true;
				_Chunk.Replace(ToArray());
			}
			base.Dispose(disposing);
		}
	}
}
