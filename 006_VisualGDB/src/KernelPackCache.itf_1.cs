/*
 * Creates a file as a stream and deletes that file once the stream is disposed.
 */
using System;
using System.IO;

public partial class KernelPackCache : IDisposable
{
	public partial class CacheStreamSource : IStreamProvider, IDisposable
	{
		private class TempFileStream : StreamWrapperBase
		{
			/// <summary>The temporary file, deleted once the stream is disposed.</summary>
			readonly string a;

			public TempFileStream(string path)
				: base(new FileStream(path, FileMode.Create), true)
			{
				this.a = path;
			}

			protected override void Dispose(bool disposing)
			{
				// Base disposal runs first, so the wrapped file stream is released before the file
				// is deleted.
				base.Dispose(disposing);
				FileHelper.DeleteFileIfExists(this.a);
			}
		}
	}
}
