using System.Runtime.InteropServices;

/// <summary>
/// Copies files between the machine a project's sources live on and the local disk. Its GUID also
/// keys the remote path that a text buffer of a remote file keeps in its user data.
/// </summary>
[Guid("8E2B6C5F-3D1A-4F0B-9C47-2A61D5E3B7F4")]
public interface IRemoteFileAccessManager
{
	/// <summary>Copies the remote file to the local path, replacing what is there.</summary>
	void DownloadFile(string remotePath, string localPath);

	/// <summary>Copies the local file to the remote path, replacing what is there.</summary>
	void UploadFile(string localPath, string remotePath);
	/// <summary>True when the path (a URL) names a file of this project on the remote machine.</summary>
	bool IsKnownRemoteFile(string path);
}
