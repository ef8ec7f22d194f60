/*
 * Presents the local machine as a command context. Uploads become plain file copies under a
 * destination folder, and processes start as DeviceSession objects. Tarball creation, single file
 * transfers and captured sessions are not supported and return false or null. The header-reading
 * helper opens local files directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDBExtensibility;

class LocalTarget : ICommandContext, IDisposable
{
	public bool Enabled { get; set; }

	public void Reset()
	{
	}

	/// <summary>
	/// Copies each file, then writes each in-memory data file, creating parent folders as needed. A
	/// failed copy is passed to errorHandler; with output set it is logged and the loop goes on.
	/// Without output it is rethrown, and the outer catch turns it into false. Any other failure
	/// also returns false, and files already written stay in place.
	/// </summary>
	public bool ExecuteTool(string remoteFolder, IEnumerable<LocalUploadFile> filesToCopy, IEnumerable<FileEntry2> dataFilesToCopy, OutputLineHandler2 output, TransferProgressHandler additionalStatus, ErrorHandler errorHandler = null)
	{
		try
		{
			if (filesToCopy != null)
				foreach (var item in filesToCopy)
				{
					string dest = Path.Combine(remoteFolder, item.RemotePath);

					if (!Directory.Exists(Path.GetDirectoryName(dest)))
						Directory.CreateDirectory(Path.GetDirectoryName(dest));

					try
					{
						// The third argument, true, overwrites an existing destination file.
						File.Copy(item.localPath, dest, true);
					}
					catch (Exception ex)
					{
						if (errorHandler != null)
							errorHandler.Invoke(item.localPath, ex);
						if (output == null)
							throw;
						output.Invoke("Failed to copy " + item.localPath + ":" + ex.Message, OutputLineType.Error);
					}
				}
			if (dataFilesToCopy != null)
				foreach (var item in dataFilesToCopy)
				{
					string path = Path.Combine(remoteFolder, item.RemotePath);

					if (!Directory.Exists(Path.GetDirectoryName(path)))
						Directory.CreateDirectory(Path.GetDirectoryName(path));

					File.WriteAllBytes(path, item.Data);
				}
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Always fails and sets error, so callers must fall back to ExecuteTool-style copying.
	/// </summary>
	public bool TryExecute(string remotePath, string localPath, out string error, SimpleProgressHandler progressHandler = null)
	{
		error = "Local target does not support file transfers";
		return false;
	}

	public bool TryResolve(string targetFolder, string sourceFolder, string tarPathPrefix, out string error, OutputLineHandler2 output)
	{
		error = "Local target does not support tarball creation";
		if (output != null)
			output.Invoke(error, OutputLineType.Error);
		return false;
	}

	/// <summary>
	/// The session is started before it returns. ShellFileSystem's commands dispose it after
	/// waiting for the pipe to close.
	/// </summary>
	public IConnection StartProcess(ControllerBase controller, string command, string arguments, string workingDirectory, ExpandedEnvironment envOverride, CommandFlags flags)
	{
		var ret = new DeviceSession(command, arguments, workingDirectory, envOverride, controller, null, false, null, true);
		ret.Start();
		return ret;
	}

	public ISession CreateCommand(IPipeEventListener listener, out string error)
	{
		error = null;
		return null;
	}

	public ISession CreateSession(IPipeEventListener listener, string command)
	{
		return null;
	}

	/// <summary>
	/// Like CreateSession, a local target gives no captured session: local processes run through
	/// StartProcess, and callers treat null as a command that did not start.
	/// </summary>
	public ISession LaunchCommand(IPipeEventListener listener, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
	{
		return null;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Returns the current user's temp directory rather than a tool name.
	/// </summary>
	public string ToolName
	{
		get
		{
			return Path.GetTempPath();
		}
	}

	public ExpectedEnvironmentStyle Style
	{
		get
		{
			return ExpectedEnvironmentStyle.WindowsStyleVars;
		}
	}

	/// <summary>
	/// Reads exactly headerSize bytes from the start of the file with one Read call. A file shorter
	/// than the header, such as 100 bytes with headerSize 512, throws.
	/// </summary>
	public byte[] ExportBytes(string remotePath, int headerSize)
	{
		byte[] ret = new byte[headerSize];
		using (var stm = File.Open(remotePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			if (stm.Read(ret, 0, ret.Length) != ret.Length)
				throw new Exception("Cannot read file header from " + remotePath);
		return ret;
	}
}
