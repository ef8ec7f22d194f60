/*
 * Owns a FileStream opened with FileMode.Create, which truncates an existing file, and passes the
 * path to FileHelper.x once the stream is disposed.
 */
using System;
using System.IO;

public partial class TempFileWriter : IDisposable
{
	public partial class FileWriterSession : FileWriterBase, IDisposable
	{
		private class OwnedFileStream : WrappedStream
		{
			readonly string path;

			public OwnedFileStream(string path)
				: base(new FileStream(path, FileMode.Create), true)
			{
				this.path = path;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				FileHelper.x(path);
			}
		}
	}
}
