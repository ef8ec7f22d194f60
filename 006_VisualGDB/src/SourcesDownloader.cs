using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Copies the source files that a kernel debug session's symbols name from the machine gdb runs
/// on into a local folder (the remote path kept below it), so they can be opened here.
/// </summary>
internal class SourcesDownloader
{
	readonly KdpDebugSession _Session;

	/// <summary>The local folder the files go to: "KdpSources" in the temporary folder.</summary>
	public readonly string TargetDirectory = Path.Combine(Path.GetTempPath(), "KdpSources");

	public SourcesDownloader(KdpDebugSession session)
	{
		_Session = session ?? throw new ArgumentNullException(nameof(session));
	}

	/// <summary>The local path a remote source file is copied to.</summary>
	public string GetLocalPath(string remotePath)
	{
		string relative = remotePath.Replace('/', '\\').Replace(":", "").TrimStart('\\');
		return Path.Combine(TargetDirectory, relative);
	}

	/// <summary>
	/// Downloads every listed source file not yet present locally and tells the user how many came
	/// down and which failed.
	/// </summary>
	public void Run()
	{
		var host = _Session.SourceHost;
		if (host == null)
		{
			MessageDialogs.ShowWarning("The machine running gdb is not connected, so the source files cannot be downloaded.");
			return;
		}
		if (_Session.IsTargetRunning)
		{
			MessageDialogs.ShowWarning("Cannot query the source file list while the target is running. Please stop the target via Debug->Break All.");
			return;
		}

		int downloaded = 0, present = 0;
		var failed = new List<string>();
		foreach (var remote in _Session.QuerySourceFiles())
		{
			if (string.IsNullOrEmpty(remote) || !remote.StartsWith("/"))
				continue;
			string local = GetLocalPath(remote);
			if (File.Exists(local))
			{
				present++;
				continue;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(local));
			if (host.TryDownload(remote, local, out string error))
				downloaded++;
			else
				failed.Add(remote + ": " + error);
		}

		string summary = string.Format("Downloaded {0} source files to {1} ({2} were already there).", downloaded, TargetDirectory, present);
		if (failed.Count > 0)
			MessageDialogs.ShowWarning("{0}", summary + "\r\nFailed to download:\r\n" + string.Join("\r\n", failed));
		else
			MessageDialogs.ShowInfo("{0}", summary);
	}
}
