/*
 * Copies one file between the local machine and remote targets in any pairing, choosing the method
 * by which ends are remote. TransferFile looks up both hosts' connections and hands off to
 * TransferFileWithProgress with no progress reporting. That method resolves macros in both paths
 * and prepares the destination. It then copies locally, relays a stream between two remotes or
 * stages the file through a local temp file, downloads, or uploads. Failures surface as
 * exceptions.
 */
using System;
using System.IO;
using MeldeTia.Tools;
using VisualGDB.Backend;

internal static class FileTransferHelper
{
	// Actions
	public static void TransferFile(VisualGDBProjectHelpers.FileTransferAction fileTransferAction, VariableManager macroResolver, RemoteSettingsFactory remoteConnectionResolver, OutputLineHandler2 logger)
	{
		// The caller's delegate maps each host to a connection; a null or local result means the
		// local machine below.
		var sourceConnection = remoteConnectionResolver(fileTransferAction.SourceHost);
		var destinationConnection = remoteConnectionResolver(fileTransferAction.DestinationHost);

		TransferFileWithProgress(fileTransferAction, macroResolver, sourceConnection, destinationConnection, logger, null);
	}

	public static void TransferFileWithProgress(VisualGDBProjectHelpers.FileTransferAction fileTransferAction, VariableManager macroResolver, TargetController sourceConnection, TargetController destinationConnection, OutputLineHandler2 logger, VisualGDBExtensibility.SimpleProgressHandler progressHandler = null) 
	{
		// Local connections become null, so the branches below only have to tell local (null) from
		// remote (non-null).
		if (sourceConnection != null && sourceConnection.IsLocal)
			sourceConnection = null;
		if (destinationConnection != null && destinationConnection.IsLocal)
			destinationConnection = null;

		string source = macroResolver.ResolveVCMacros(fileTransferAction.SourceFilePath);
		string destination = macroResolver.ResolveVCMacros(fileTransferAction.DestinationFilePath);

		// A local destination needs its parent directory to exist before File.Copy or TryDownload
		// writes there.
		if (destinationConnection == null)
			Directory.CreateDirectory(Path.GetDirectoryName(destination));
		else
			destinationConnection.SubscribeOutput(PathHelper.DosPathToPosix(destination), logger);

		if (sourceConnection == null && destinationConnection == null)
			File.Copy(source, destination, true);
		else if (sourceConnection != null && destinationConnection != null)
		{
			// Both stay null unless the backend implements IHostConnectionInfo; if either is null,
			// the direct relay is skipped for the temp-file path.
			RemoteFileSystem sourceSC = null, destinationSC = null;
			var sourceInfo = sourceConnection.Backend as IHostConnectionInfo;
			if (sourceInfo != null)
				sourceSC = sourceInfo.HostName;
			var destinationInfo = destinationConnection.Backend as IHostConnectionInfo;
			if (destinationInfo != null)
				destinationSC = destinationInfo.HostName;

			if (sourceSC != null && destinationSC != null)
			{
				// Relay the file directly between the two connections
				using (var sourceStream = sourceSC.OpenRemoteFileReadStream(source))
				{
					using (var destinationStream = destinationSC.CreateRemoteFileWriteStream(destination, sourceStream.Length, default(DateTime), null))
					{
						if (progressHandler == null)
							StreamCopier.Copy(sourceStream, destinationStream, null, -1L);
						else
							StreamCopier.Copy(sourceStream, destinationStream, (readBytes, totalBytes) => progressHandler(readBytes, totalBytes), -1L);
					}
				}

				// Returning here skips the temp-file fallback, which only runs when either side
				// lacks a file system handle.
				return;
			}

			// Fallback: download to a local temp file, then upload that file to the destination.
			string tempFile = HostHelpers.CreateTempFilePath();
			try
			{
				string errorDescription;
				if (!sourceConnection.TryDownload(source, tempFile, out errorDescription, null))
				{
					if (errorDescription != null)
						throw new Exception(string.Format("Error: {0}", errorDescription));
					throw new Exception("Failed to download a file: unknown error");
				}

				if (!destinationConnection.TransferFiles(null, new LocalUploadFile[] { new LocalUploadFile(destination, tempFile) }, null, null, null, null))
					throw new Exception("Failed to upload " + source);
			}
			finally
			{
				// Cleanup errors are swallowed so they cannot replace an exception already thrown
				// from the try block.
				try
				{
					if (File.Exists(tempFile))
						File.Delete(tempFile);
				}
				catch
				{
				}
			}
		}
		else if (sourceConnection != null)
		{
			string errorDescription;
			// Only the source is remote, so the file is downloaded straight to the local
			// destination with progress reported.
			if (!sourceConnection.TryDownload(macroResolver.ResolveVCMacros(fileTransferAction.SourceFilePath), macroResolver.ResolveVCMacros(fileTransferAction.DestinationFilePath), out errorDescription, progressHandler))
			{
				if (errorDescription != null)
					throw new Exception(string.Format("Error: {0}", errorDescription));
				throw new Exception("Failed to download a file: unknown error");
			}
		}
		else
		{
			string resolvedSource = macroResolver.ResolveVCMacros(fileTransferAction.SourceFilePath);
			string resolvedDestination = macroResolver.ResolveVCMacros(fileTransferAction.DestinationFilePath);
			TransferProgressHandler fileSizeDelegate = null;
			if (progressHandler != null)
				fileSizeDelegate = new TransferProgressHandler((fileIndex, fileCount, doneBytes, totalBytes) => progressHandler(doneBytes, totalBytes));

			if (!File.Exists(resolvedSource))
				throw new FileNotFoundException(resolvedSource + " does not exist");

			Exception lastException = null;
			// The error handler keeps the most recent exception so the real cause can be rethrown
			// instead of the generic message.
			if (!destinationConnection.TransferFiles(null, new LocalUploadFile[] { new LocalUploadFile(resolvedDestination, resolvedSource) }, null, null, fileSizeDelegate, new ErrorHandler((message, ex) => lastException = ex)))
			{
				if (lastException != null)
					throw lastException;

				throw new Exception(string.Format("Failed to upload {0} to {1}", source, fileTransferAction.DestinationFilePath));
			}
		}
	}
}
