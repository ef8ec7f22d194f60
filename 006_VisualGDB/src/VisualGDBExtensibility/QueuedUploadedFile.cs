using System.IO;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A file waiting to be sent to a target: where it goes and how to read its contents.
	/// </summary>
	public abstract class QueuedUploadedFile
	{
		/// <summary>
		/// The full path on the target.
		/// </summary>
		public readonly string RemotePath;

		/// <summary>
		/// The last component of RemotePath.
		/// </summary>
		public readonly string RemoteFileName;

		protected QueuedUploadedFile(string remotePath, string remoteFileName)
		{
			RemotePath = remotePath;
			RemoteFileName = remoteFileName;
		}

		public abstract long Size { get; }

		public virtual string UserFriendlyName => RemotePath;

		/// <summary>
		/// Writes bytesToCopy bytes of the contents to dest, using buf as the copy buffer.
		/// </summary>
		public abstract void CopyTo(Stream dest, byte[] buf, long bytesToCopy, UploadRetryContext ctx, SimpleProgressHandler onProgress = null);

		public override string ToString() => UserFriendlyName;
	}
}
