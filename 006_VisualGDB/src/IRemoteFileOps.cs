using System;

/// <summary>
/// File operations on a target's file system, local or reached through a shell. Each call returns
/// an operation that does the work when it is computed.
/// </summary>
public interface IRemoteFileOps
{
	bool IsLocal { get; }
	/// <summary>
	/// Fails when the file does not exist.
	/// </summary>
	IAsyncOperation2<FileSnapshot> StatFile(string filename);
	IAsyncOperation2<Unit> SetFileTime(string filename, DateTime value);
	IAsyncOperation2<Unit> CreateDirectory(string name);
	IAsyncOperation2<Unit> DeleteDirectory(string name);
	IAsyncOperation2<Unit> DeleteFile(string filename);
	IAsyncOperation2<bool> CheckFileExists(string filename);
	IAsyncOperation2<bool> CheckDirectoryExists(string name);
	IAsyncOperation2<RemoteDirectoryReader.StatEntry[]> ListDirectory(string path, AccessFlags6 flags);
}
