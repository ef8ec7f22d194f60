/*
 * Pushes local files to the remote destination as one tar stream fed to a remote extract command
 * over an SSH channel. While writing the archive, createCommandsAndArchive also builds a shell
 * script for what the archive does not cover: symlink creation and file deletion, with cd commands
 * that keep its working directory in step. The script starts by echoing a unique marker, and
 * failing commands echo "cmdfail:" plus their action index. CollectItems sends the archive first,
 * records per-file results only if the extract produced no stderr and exited with 0, then runs the
 * script and turns its failure markers into warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

internal class TarSyncEngine : SyncEngine2
{
	public TarSyncEngine(
		SshConnectionWorker session,
		DeploymentPlan args,
		IBuildLogHost events,
		IFileSink coordinator,
		SyncOptions state,
		IExpressionResolver specStore
		)
		: base(session, args, events, coordinator, state, specStore)
	{
	}

	public override string ToString()
	{
		return "TAR synchronization engine";
	}

	public override IPageReader BuildPlan(IEnumerable<SyncActionList.SyncAction> allActions)
	{
		throw new NotSupportedException("Incoming sync transfers via tar are not yet supported");
	}

	/// <summary>
	/// Backslash is escaped first so the backslashes added for quote, dollar and backtick are not
	/// doubled; the result is meant to go inside double quotes.
	/// </summary>
	private static string EscapeForShell(string text)
	{
		if (text == null)
			return text;
		return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
	}

	/// <summary>
	/// Splits only the extended stream (type 1) into lines, raising OutputLine per line and setting
	/// HasOutput; exceptions from line parsing or handlers are swallowed.
	/// </summary>
	private class OutputWatcher
	{
		private LineReader lineScanner = new LineReader();

		public OutputWatcher(TarSyncEngine engine, ISshChannel process)
		{
			process.DataReceived += new DataReceivedHandler(this.OnDataReceived);
			process.Flushed += new EventCallback(this.OnOutputFlush);
			process.EchoOutput = true;
		}

		private void OnOutputFlush(object owner)
		{
		}

		public event Action<string> OutputLine;

		public bool HasOutput { get; private set; }

		internal void OnDataReceived(object sender, byte[] buf, int offset, int len, int extType)
		{
			try
			{
				if (extType == 1)
				{
					// stderr
					foreach (string line in lineScanner.ReadLines(buf, offset, len))
					{
						HasOutput = true;
						OutputLine?.Invoke(line);
					}
				}
			}
			catch { }
		}
	}

	private struct TarArchive
	{
		public readonly string Name;
		public readonly byte[] Data;

		public TarArchive(string name, byte[] data)
		{
			this.Name = name;
			this.Data = data;
		}
	}

	/// <summary>
	/// Writes tar entries to archiveStream and script lines to an in-memory stream at the same
	/// time; results[i] gets the size and stamp of each file whose header was built.
	/// </summary>
	private TarArchive createCommandsAndArchive(
		TarHeaderWriter tarProvider,
		Stream archiveStream,
		List<SyncActionList.SyncAction> actions,
		List<InstallPath> actionsData,
		ref SourceLocation progress,
		FileOperationRunner.RemoteOperation[] results,
		IBuildGraphService src
		)
	{
		Guid g = Guid.NewGuid();
		// The GUID is echoed as the script's first line so CollectItems can ignore any output
		// printed before the script starts.
		string archiveName = g.ToString();

		byte[] copier = new byte[this.transferSettings.BufferSize];

		MemoryStream sessionStream = new MemoryStream();

		// dir follows the absolute remote path for cd commands, while archiveDir follows the same
		// position relative to the destination for tar entry names.
		string dir = this.options.Destination;
		ArchivePath archiveDir = default(ArchivePath);
		byte[] buf = new byte[1024];
		IFileModeManager permManager = reporter?.FileModeManager;
		int defaultPermissions = Convert.ToInt32("755", 8);
		int commandsCount = 0;
		using (StreamWriter w = new StreamWriter(sessionStream))
		{
			// A Unix newline is forced so the remote shell does not see carriage returns.
			w.NewLine = "\n";

			w.WriteLine("echo " + archiveName);
			w.WriteLine("cd \"" + EscapeForShell(this.options.Destination) + "\" || exit 1");

			for (int action_i = 0; action_i < actions.Count; action_i++)
			{
				SyncActionList.SyncAction action = actions[action_i];

				switch (action.Type)
				{
					case SyncActionList.ActionType.CreateAndEnterDirectory:
					case SyncActionList.ActionType.EnterDirectory:
						{
							if (action.Type == SyncActionList.ActionType.CreateAndEnterDirectory)
							{
								DateTime dirTime;
								// A NumericID of 0 means no stored time, so the directory is
								// stamped five seconds before now; otherwise the ID is seconds
								// after RemoteFileSystem.ReferenceTime.
								if (action.NumericID == 0)
									dirTime = DateTime.UtcNow.AddSeconds(-5);
								else
									dirTime = RemoteFileSystem.ReferenceTime.AddSeconds(action.NumericID);

								int dirPadding;
								// A directory entry is header-only, so one 512-byte block is
								// written and its padding value is not used.
								archiveStream.Write(tarProvider.CreateHeader(archiveDir.Append(action.Content).Value, true, 0L, dirTime.AddSeconds(this.options.Timeout.OffsetSeconds), out dirPadding, false, null), 0, 512);
							}

							dir = PathHelper.Combine(dir, action.Content);
							archiveDir = archiveDir.Append(action.Content);
							w.WriteLine(string.Format("cd \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(dir), action_i));
							break;
						}

					case SyncActionList.ActionType.GoToParentDirectory:
						dir = PathHelper.GetParentPath(dir);
						archiveDir = new ArchivePath(PathHelper.GetParentPath(archiveDir.Value));
						w.WriteLine("cd \"" + EscapeForShell(dir) + "\"");
						break;

					case SyncActionList.ActionType.CreateRemoteSymlink:
						{
							// Content holds the link name and target separated by a newline; the
							// existing name is removed first so ln -s can create it.
							KeyValuePair<string, string> nameAndTarget = SizeFormatter.SplitPair(action.Content, '\n', null, null);
							string remoteName = PathHelper.ToPosixPath(nameAndTarget.Key);
							if (nameAndTarget.Key == null || nameAndTarget.Value == null)
							{
								throw new Exception("Invalid queued symlink: " + action.Content);
							}
							w.WriteLine("rm -f \"" + EscapeForShell(remoteName) + "\"");
							w.WriteLine(string.Format("ln -s \"{0}\" \"{1}\" || echo \"cmdfail:{2}\"",
								EscapeForShell(nameAndTarget.Value),
								EscapeForShell(remoteName),
								action_i));
							// Only symlink and delete commands count; a script that would just
							// change directories is dropped at the end.
							commandsCount++;
							break;
						}

					case SyncActionList.ActionType.TransferFile:
						{
							QuickSyncWarningType warningIfCannotTransfer = QuickSyncWarningType.CannotReadLocalFile;
							bool writtenSomeData = false;
							try
							{
								using (FileOperationRunner.SourceFile srcFile = src.Compose(actionsData[action.NumericID]))
								{
									long mtime = srcFile.GetLastWriteTime();
									// File times are in 100-ns ticks, so the configured offset in
									// seconds is scaled by TicksPerSecond before being added.
									mtime += this.options.Timeout.OffsetSeconds * TimeSpan.TicksPerSecond;
									long fileSize = srcFile.GetLength();

									// Past this point a failure is reported as a target-side
									// problem instead of an unreadable source.
									warningIfCannotTransfer = QuickSyncWarningType.CannotCreateTargetFile;

									int index = action.NumericID;
									int posixPermissions = permManager != null ? permManager.GetFileMode(actionsData[index]) : defaultPermissions;
									results[index] = new FileOperationRunner.RemoteOperation(fileSize, mtime);

									int paddingLength;
									byte[] headerBytes = tarProvider.CreateHeader(archiveDir.Append(action.Content).Value, false, fileSize, DateTime.FromFileTimeUtc(mtime), out paddingLength, false, posixPermissions);
									archiveStream.Write(headerBytes, 0, headerBytes.Length);
									writtenSomeData = true;
									bool readError = false;

									// Copies in chunks of at most the buffer size; with a 512-byte
									// buffer a 1300-byte file is sent as 512, 512 and 276 bytes.
									for (long pos = 0; pos < fileSize;)
									{
										int requested = (int) Math.Min(fileSize - pos, copier.Length);
										int nActuallyRead;
										try
										{
											nActuallyRead = srcFile.Read(copier, requested);
										}
										catch
										{
											nActuallyRead = 0;
										}
										// The header already declares fileSize bytes, so any
										// shortfall is filled with zeros to keep later archive
										// entries aligned; after filling, nActuallyRead equals
										// requested and the loop still advances.
										if (nActuallyRead < requested)
										{
											readError = true;
											// pad with zeroes in place of data that could not be read
											while (nActuallyRead < requested)
												copier[nActuallyRead++] = 0;
										}
										archiveStream.Write(copier, 0, nActuallyRead);
										pos += nActuallyRead;
										progress.Bytes += nActuallyRead;
										reporter?.OnProgressUpdated(new ProgressInfo()
										{
											State = BuildStage.Compiling,
											Name = actionsData[action.NumericID].Name,
											BytesProcessed = progress.Bytes,
											BytesTotal = progress.BytesTotal
										});
									}
									progress.Items++;

									// buf is only ever zero-filled, so it serves as block padding
									// and is enlarged only if CreateHeader asks for more than it
									// holds.
									if (paddingLength > buf.Length)
										buf = new byte[paddingLength];
									archiveStream.Write(buf, 0, paddingLength);

									if (readError)
									{
										reporter.OnWarning(new SyncError()
										{
											Warning = new SyncWarning(QuickSyncWarningType.CannotReadLocalFile, actionsData[action.NumericID].Name, 0)
										});
									}
								}
							}
							catch (OperationCanceledException)
							{
								// continue to propagate to the outer level
								throw;
							}
							catch (Exception ex)
							{
								// Once a header is in the stream, skipping the entry would corrupt
								// the archive, so the error is rethrown; before that the file is
								// skipped with a warning.
								if (writtenSomeData)
									throw;

								reporter.OnWarning(new SyncError()
								{
									Cause = ex,
									Warning = new SyncWarning(warningIfCannotTransfer, actionsData[action.NumericID].Name, 0)
								});
							}
							break;
						}

					case SyncActionList.ActionType.DeleteTargetFile:
						w.WriteLine(string.Format("rm -f \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(action.Content), action_i));
						commandsCount++;
						break;
				}
			}
			// Flushing is required before ToArray because StreamWriter buffers text.
			w.Flush();
			if (commandsCount == 0)
				return default(TarArchive);

			return new TarArchive(archiveName, sessionStream.ToArray());
		}
	}

	public override void CollectItems(
		List<SyncActionList.SyncAction> actions,
		List<InstallPath> actionsData,
		ref SourceLocation progress,
		IBuildGraphService src
		)
	{
		// The extract command is the connection's command prefix plus a tar extract into the
		// destination; with UseSyncHooks set, a matching hook may replace the launched command and
		// configure the channel.
		string sshSyncCommand = RemoteFileSystem.GetCommandPrefix(this.session.Connection) + RemoteDirectoryCopier.TarCommands.TarExtractCommand(this.options.Destination, this.options.Timeout.Enabled);

		IDescribable wrapper = null;
		if ((this.options.Options & OverwriteMode.UseSyncHooks) != 0)
			wrapper = syncHooks?.Find(sshSyncCommand);

		FileOperationRunner.RemoteOperation[] results = new FileOperationRunner.RemoteOperation[actionsData.Count];
		// The destination is created before the extract channel opens; a null result from Execute
		// is treated as failure.
		if (this.session.Execute("mkdir -p \"" + EscapeForShell(this.options.Destination) + "\"", true, null) == null)
			throw new Exception("Failed to create " + this.options.Destination);

		TarArchive outputSync;
		using (ISshChannel sshSyncFile = this.session.OpenChannel(wrapper?.Description ?? sshSyncCommand, null, SortOrder2.Ascending))
		{
			wrapper?.Configure(sshSyncFile, "Outgoing file transfers");
			OutputWatcher stderr = new OutputWatcher(this, sshSyncFile);
			sshSyncFile.EchoOutput = true;
			stderr.OutputLine += this.SessionStderr;

			outputSync = createCommandsAndArchive(new TarHeaderWriter(null), sshSyncFile.Stream, actions, actionsData, ref progress, results, src);

			// zero blocks to indicate that we're done writing the archive
			sshSyncFile.Stream.Write(new byte[1024], 0, 1024);

			// close the stream to allow the other end to detect the EOF on stdin
			sshSyncFile.Close();

			sshSyncFile.WaitForExit();

			// Per-file results are reported only if the extract produced no stderr and exited with
			// 0, and then only entries not marked Failed.
			if (!stderr.HasOutput && sshSyncFile.ExitCode == 0 && this.sessionSettings != null)
			{
				for (int i = 0; i < actionsData.Count; i++)
				{
					if (!results[i].Failed)
						this.sessionSettings.OnFileProcessed(i, results[i]);
				}
			}
		}

		if (outputSync.Data != null)
		{
			// The script runs only when it holds symlink or delete commands; its output lines are
			// matched below.
			List<string> responses = this.RunScript(outputSync.Name, outputSync.Data);

			bool before = false;
			foreach (string response in responses)
			{
				if (!before)
				{
					if (response == outputSync.Name)
						before = true;
				}
				else
				{
					int index;
					// The 8 skipped characters are the "cmdfail:" prefix; the index is checked
					// against the action list before its type and content form the warning.
					if (response.StartsWith("cmdfail:") && int.TryParse(response.Substring(8), out index) && index >= 0 && index < actions.Count)
					{
						reporter?.OnWarning(new SyncError()
						{
							Warning = new SyncWarning(SyncEngine.MapWarningType(actions[index].Type), actions[index].Content, -1)
						});
					}
				}
			}
		}
	}

	/// <summary>
	/// Each stderr line from the extract channel becomes its own warning.
	/// </summary>
	private void SessionStderr(string line)
	{
		reporter?.OnWarning(new SyncError()
		{
			Warning = new SyncWarning(QuickSyncWarningType.StderrLine, line, 0)
		});
	}
}
