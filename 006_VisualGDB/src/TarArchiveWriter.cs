/*
 * Builds an in-memory folder tree from queued upload files and writes it into a TAR stream.
 * BuildTree files each relative path under nested TarDirectoryNode objects and moves paths it
 * cannot place into a separate list for the caller. WriteEntries walks the tree depth first: first
 * a folder's own files as header, data and padding, then for each subfolder a directory header
 * followed by that folder's contents. TarProgressTracker turns each finished file into cumulative
 * progress calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDBExtensibility;
using VisualGDB.Backend;
using MeldeTia.Tools;

class TarArchiveWriter
{
	/// <summary>
	/// unstructededFilesToCopy must not be null whenever a path is rejected. Example: "bin/app"
	/// goes under node bin, while "/etc/app" goes to the unstructured list.
	/// </summary>
	public static TarDirectoryNode BuildTree(List<QueuedUploadedFile> filesToCopy, List<QueuedUploadedFile> unstructededFilesToCopy)
	{
		TarDirectoryNode ret = new TarDirectoryNode();
		if (filesToCopy != null)
			foreach (var f in filesToCopy)
			{
				string filename;
				var node = ParseAndCreateFolderForPath(ret, f.RemotePath, out filename);
				if (node == null)
					unstructededFilesToCopy.Add(f);
				else
					node.Files.Add(f);
			}
		return ret;
	}

	/// <summary>
	/// Returns null for an empty path, an absolute path, no file name, or a null directory part. It
	/// otherwise creates any missing nodes. Example: "a/b/c.txt" walks or creates root→a→b, returns
	/// b and sets filename to c.txt.
	/// </summary>
	private static TarDirectoryNode ParseAndCreateFolderForPath(TarDirectoryNode root, string fullPath, out string filename)
	{
		filename = null;
		if (string.IsNullOrEmpty(fullPath))
			return null;

		if (fullPath[0] == '/')
			return null;

		filename = PathHelper.GetFileName(fullPath);
		if (string.IsNullOrEmpty(filename))
			return null;

		string path = PathHelper.GetDirectoryName(fullPath);
		if (path == null)
			return null;

		TarDirectoryNode ret = root;
		// RemoveEmptyEntries makes "a//b" land in the same nodes as "a/b".
		foreach (var subFolder in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
		{
			TarDirectoryNode node;
			if (!ret.Children.TryGetValue(subFolder, out node))
				ret.Children[subFolder] = node = new TarDirectoryNode() { DirName = subFolder };
			ret = node;
		}
		return ret;
	}

	/// <summary>
	/// Children uses the default case-sensitive string comparer, so "lib" and "Lib" become separate
	/// folders.
	/// </summary>
	public class TarDirectoryNode
	{
		public string DirName;
		public Dictionary<string, TarDirectoryNode> Children = new Dictionary<string, TarDirectoryNode>();
		public List<QueuedUploadedFile> Files = new List<QueuedUploadedFile>();
	}

	/// <summary>
	/// CurrentFileIndex counts finished files and TotalCurrentSize sums their sizes. ReportPartial
	/// adds in-flight bytes without changing either.
	/// </summary>
	public class TarProgressTracker
	{
		private readonly TransferProgressHandler Handler;
		private readonly int HeaderSize;
		private readonly long TotalSize;

		private int CurrentFileIndex;
		private long TotalCurrentSize;

		public TarProgressTracker(TransferProgressHandler handler, int headerSize, long totalSize)
		{
			this.Handler = handler;
			HeaderSize = headerSize;
			this.TotalSize = totalSize;
		}

		/// <summary>
		/// Example: after files of 100 and 50 bytes, ReportPartial(20, …) reports index 2 and 170
		/// bytes.
		/// </summary>
		public void ReportPartial(long currentFileBytesCopiedSoFar, long curentFileSize)
		{
			if (Handler != null)
				Handler(CurrentFileIndex, HeaderSize, TotalCurrentSize + currentFileBytesCopiedSoFar, TotalSize);
		}

		public void ReportFile(long curentFileSize)
		{
			CurrentFileIndex++;
			TotalCurrentSize += curentFileSize;
			if (Handler != null)
				Handler(CurrentFileIndex, HeaderSize, TotalCurrentSize, TotalSize);
		}
	}

	/// <summary>
	/// Returns false right after logging the first file that fails to write, and each recursion
	/// level passes that false up. Cancellation is rethrown instead. A file whose Size cannot be
	/// read is only skipped with a warning.
	/// </summary>
	public static bool WriteEntries(TarHeaderWriter tarSerializer, string filePrefix, Stream output, TarDirectoryNode folder, byte[] nullBytes, byte[] copyBuffer, OutputLineHandler2 logger, bool verbose, TarProgressTracker progress, UploadRetryContext retryContext)
	{
		foreach (var item in folder.Files)
		{
			int recordSize;

			try
			{
				string uploadedFilePath = filePrefix;

				// Entries at the root get no leading slash, so a root file is stored as its plain
				// name.
				if (uploadedFilePath != "")
					uploadedFilePath += "/";
				uploadedFilePath += item.RemoteFileName;

				if (verbose && logger != null)
					logger(string.Format("Sending {0} via TAR...", uploadedFilePath), OutputLineType.Info);

				long size = 0;
				try
				{
					size = item.Size;
				}
				catch (Exception ex)
				{
					if (logger != null)
						logger(string.Format("Warning VGDB2001: Could not send {0}: {1}", uploadedFilePath, ex.Message), OutputLineType.Warning);
					continue;
				}

				// recordSize receives the padding length after the data, which the null-byte write
				// below uses. nullBytes must be at least that long.
				var header = tarSerializer.CreateHeader(uploadedFilePath, false, size, DateTime.Now, out recordSize, false, null);

				output.Write(header, 0, header.Length);
				item.CopyTo(output, copyBuffer, size, retryContext, null);
				output.Write(nullBytes, 0, recordSize);

				if (progress != null)
					progress.ReportFile(size);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				if (logger != null)
					logger(ex.Message, OutputLineType.Error);
				return false;
			}
		}

		foreach (var subfolder in folder.Children)
		{
			string subfolderPath = filePrefix;
			if (subfolderPath != "")
				subfolderPath += "/";
			subfolderPath += subfolder.Key;

			if (verbose && logger != null)
				logger(string.Format("Creating subdirectory TAR entry for {0}...", subfolderPath), OutputLineType.Info);

			int recordSize;
			var header = tarSerializer.CreateHeader(subfolderPath, true, 0, DateTime.Now, out recordSize, false, null);
			// Writes exactly one 512-byte TAR header block. Writing the directory entry before its
			// contents lets extractors create the folder first.
			output.Write(header, 0, 512);

			if (!WriteEntries(tarSerializer, subfolderPath, output, subfolder.Value, nullBytes, copyBuffer, logger, verbose, progress, retryContext))
				return false;
		}
		return true;
	}
}
