/*
 * Drives a remote sync process over an SSH channel. The constructor starts the process and blocks
 * until its ready banner arrives. GetResult then sends the session header and masks and reads back
 * the remote file set. CollectItems streams directory, delete, symlink and file-content commands,
 * waits for the process to exit and, in local-cache mode, reports completed items to the file
 * sink. BuildPlan sends the wanted file IDs and returns a reader that pulls each file back. Remote
 * binary error records and stderr lines become warnings on the log host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

internal class SyncEngine : IDisposable, IScanPlanner
{
	public override string ToString()
	{
		return "DravidorSync synchronization engine";
	}

	public class SyncEngineException : Exception
	{
		public SyncEngineException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// Listens to the channel while CollectItems runs. Stream 1 is split into stderr text lines.
	/// Other data is parsed as binary records, either 12-byte item error records or 4-byte padding,
	/// and is carried across chunks in pending. Any other marker sets corrupted, and after that
	/// non-stderr data is dropped.
	/// </summary>
	private class RemoteOutputMonitor
	{
		private SyncEngine owner;

		private bool corrupted;

		private ManualResetEvent exited = new ManualResetEvent(false);

		private LineReader lineReader = new LineReader();

		private List<byte> pending = new List<byte>();

		private DateTime startTime = DateTime.Now;

		public event Action<string> OnStderrLine;

		public event Action OnDataCorrupted;

		public event Action<int, int> OnError;

		public RemoteOutputMonitor(SyncEngine owner, ISshChannel channel)
		{
			this.owner = owner;
			channel.c_2 += OnData;
			channel.h_2 += OnExit;
			channel.d_2 = true;
		}

		private void OnExit(object sender)
		{
			exited.Set();
		}

		internal void OnData(object sender, byte[] data, int offset, int count, int stream)
		{
			try
			{
				if (stream == 1)
				{
					foreach (string line in lineReader.ReadLines(data, offset, count))
					{
						OnStderrLine?.Invoke(line);
					}
				}
				else
				{
					if (corrupted)
					{
						return;
					}
					for (int i = 0; i < count; i++)
					{
						pending.Add(data[offset + i]);
					}
					// position walks over complete records, and a record cut off at the end of the
					// chunk is rolled back and kept. For example, 20 pending bytes holding an
					// error record, a padding record and the first 4 bytes of another error record
					// go like this: position reaches 12, then 16, then 28 overshoots and returns
					// to 16. The first 16 bytes are removed and 4 are left for the next chunk.
					int position = 0;
					while (position < pending.Count && !corrupted)
					{
						byte[] buffer = pending.ToArray();
						// The marker is the first byte of a record; in a FileProgress record the
						// itemIndex and errorCode ints follow at record offsets 4 and 8.
						OutputMarker marker = (OutputMarker)pending[position];
						if (marker == OutputMarker.FileProgress)
						{
							position += 12;
							if (position > pending.Count)
							{
								position -= 12;
								break;
							}
							int itemIndex = BitConverter.ToInt32(buffer, position - 8);
							int errorCode = BitConverter.ToInt32(buffer, position - 4);
							// itemIndex is the position in the action list as counted by
							// CollectItems, not the file's NumericID.
							OnError?.Invoke(itemIndex, errorCode);
							continue;
						}
						if (marker == OutputMarker.Padding)
						{
							// Padding occupies 4 bytes and carries nothing. If fewer than 4 bytes
							// remain, the record is left for the next chunk.
							position += 4;
							if (position > pending.Count)
							{
								position -= 4;
								break;
							}
							continue;
						}
						// An unrecognised marker stops parsing for good because record boundaries
						// are lost; later non-stderr chunks return at the corrupted check.
						corrupted = true;
						OnDataCorrupted?.Invoke();
						position++;
					}
					if (position > 0)
					{
						pending.RemoveRange(0, position);
					}
				}
			}
			catch (Exception ex)
			{
				// A failure in parsing or in a handler is reported as a stderr line and also ends
				// record parsing.
				OnStderrLine?.Invoke("Failed to process DravidorSync output: " + ex.Message);
				corrupted = true;
			}
		}

		/// <summary>
		/// Waits in slices of half the timeout and throws once more than timeoutMs has passed since
		/// the call began. With 1000 ms this gives up after two or three 500 ms waits.
		/// </summary>
		public void WaitForExit(int timeoutMs)
		{
			// startTime is reset here, so the time spent writing commands before this call does
			// not count against the timeout.
			startTime = DateTime.Now;
			while (true)
			{
				if (exited.WaitOne(timeoutMs / 2))
				{
					return;
				}
				TimeSpan timeSpan = DateTime.Now - startTime;
				if (timeSpan.TotalMilliseconds > (double)timeoutMs)
				{
					break;
				}
			}
			throw new Exception("Remote DravidorSync session did not exit within the timeout");
		}
	}

	/// <summary>
	/// SendHeader sends Download (0) or Upload (1) as the first header byte.
	/// </summary>
	private enum SessionKind
	{
		Download,
		Upload,
		Both
	}

	/// <summary>
	/// Sent as a 4-byte int right after the session kind byte.
	/// </summary>
	[Flags]
	private enum OptionFlags
	{
		None = 0x0,
		Verbose = 0x1,
		DryRun = 0x2
	}

	/// <summary>
	/// The first byte of each binary record on the remote's stdout; Unknown (0) or any value above
	/// 2 is treated as corruption.
	/// </summary>
	private enum OutputMarker
	{
		Unknown,
		FileProgress,
		Padding
	}

	/// <summary>
	/// Holds what the monitor's events need to turn remote reports into log warnings, and to
	/// withdraw failed items from the results and symlinks that CollectItems later hands to the
	/// file sink.
	/// </summary>
	private sealed class WarningRelay
	{
		public SyncEngine owner;

		public List<SyncActionList.SyncAction> actions;

		public FileOperationRunner.RemoteOperation[] results;

		public Dictionary<int, KeyValuePair<string, string>> symlinks;

		public HashSet<int> failedFiles = new HashSet<int>();

		public WarningRelay()
		{
		}

		internal void OnStderr(string line)
		{
			owner.logHost?.OnWarning(new SyncError
			{
				Warning = new SyncWarning(QuickSyncWarningType.StderrLine, line, 0)
			});
		}

		internal void OnCorrupt()
		{
			owner.logHost?.OnWarning(new SyncError
			{
				Warning = new SyncWarning(QuickSyncWarningType.RemoteOutputCorrupt, null, 0)
			});
		}

		internal void OnItemError(int itemIndex, int errorCode)
		{
			// An index from the remote that is out of range is ignored and produces no warning.
			if (itemIndex >= 0 && itemIndex < actions.Count)
			{
				// results is non-null only in local-cache mode, so outside that mode failures are
				// only logged.
				if (results != null)
				{
					if (actions[itemIndex].Type == SyncActionList.ActionType.TransferFile)
					{
						// A failed transfer clears its result slot and is remembered, so that file
						// is not passed to fileSink later even if its TransferFile call returns
						// after this and fills the slot again.
						results[actions[itemIndex].NumericID] = default(FileOperationRunner.RemoteOperation);
						failedFiles.Add(actions[itemIndex].NumericID);
					}
					else if (actions[itemIndex].Type == SyncActionList.ActionType.CreateRemoteSymlink)
					{
						// Locked because OnItemError, raised from the channel's data callback, can
						// remove entries while CollectItems is still adding them under the same
						// lock.
						lock (symlinks)
						{
							symlinks.Remove(itemIndex);
						}
					}
				}
				owner.logHost?.OnWarning(new SyncError
				{
					Warning = new SyncWarning(MapWarningType(actions[itemIndex].Type), actions[itemIndex].Content, errorCode)
				});
			}
		}
	}

	/// <summary>
	/// Reads files back for a download. Each ReadPage expects a 12-byte header made of the file ID,
	/// the flags and a third int that Length comes from. When flags is 0, size-prefixed chunks
	/// follow, ending in a zero size. Callers must request IDs in the order the remote sends them
	/// or ReadPage throws, and each page must be drained before the next one.
	/// </summary>
	private class RemoteTransferSession : IPageReader, IDisposable
	{
		private BufferedReader reader;

		private bool transferInProgress;

		private const int EndMarker = 1162760004;

		private byte[] header = new byte[12];

		public RemoteTransferSession(ISshChannel channel)
		{
			reader = new BufferedReader(channel, 1048576);
		}

		public void Dispose()
		{
			// The closing value must equal EndMarker, so dispose the session only after every page
			// has been read.
			int marker = reader.e();
			if (marker != EndMarker)
			{
				throw new Exception("Expected end of remote DravidorSync stream, got " + marker);
			}
		}

		public IFileStream ReadPage(int fileId)
		{
			if (transferInProgress)
			{
				throw new Exception("The previous file transfer is still in progress");
			}
			reader.a(header, 12);
			int receivedId = BitConverter.ToInt32(header, 0);
			if (receivedId != fileId)
			{
				throw new Exception($"Remote DravidorSync sent unexpected fileID: {receivedId}, expected {fileId}");
			}
			int flags = BitConverter.ToInt32(header, 4);
			FileOperationRunner.RemoteOperation operation = new FileOperationRunner.RemoteOperation(0L, BitConverter.ToInt32(header, 8));
			// Nonzero flags mean no content follows, so the stream starts finished and the session
			// stays free. With 0 the session is busy until Read sees a zero size.
			transferInProgress = flags == 0;
			return new RemoteFileStream(this, operation, flags);
		}

		private class RemoteFileStream : IFileStream, IDisposable
		{
			private RemoteTransferSession session;

			private bool reachedEnd;

			private readonly int flags;

			private readonly long length;

			public int Flags => flags;

			public long Length => length;

			public RemoteFileStream(RemoteTransferSession session, FileOperationRunner.RemoteOperation operation, int flags)
			{
				this.session = session;
				length = operation.c;
				this.flags = flags;
				if (flags != 0)
				{
					reachedEnd = true;
				}
			}

			public void Dispose()
			{
				// Disposing before the zero-size chunk throws, because the unread chunk bytes
				// would otherwise be taken as the next page header.
				if (!reachedEnd)
				{
					throw new Exception("Remote file stream deleted before reaching EOF. The remaining stream will be unreadable.");
				}
			}

			/// <summary>
			/// Returns the chunk size, or 0 once the file ends; for example, chunks of 4096 and 904
			/// bytes return 4096, then 904, then 0. buffer is replaced by a larger array when it is
			/// too small, and it may be longer than the data, so use the returned count and the
			/// ref-returned array.
			/// </summary>
			public int Read(ref byte[] buffer)
			{
				if (reachedEnd)
				{
					return 0;
				}
				int size = session.reader.e();
				if (buffer == null || buffer.Length < size)
				{
					buffer = new byte[size];
				}
				if (size == 0)
				{
					reachedEnd = true;
					session.transferInProgress = false;
				}
				session.reader.a(buffer, size);
				return size;
			}
		}
	}

	/// <summary>
	/// Serialises upload commands onto channel.p as one code byte followed by 4-byte ints in
	/// BitConverter's machine byte order and int-length-prefixed UTF-8 strings. Writes are batched
	/// through a 128 KiB buffer that Flush or Dispose empties.
	/// </summary>
	private class RemoteCommandWriter : IDisposable
	{
		private IBuildLogHost logHost;

		private int baseOffset;

		private ISshChannel channel;

		private int bufferedCount;

		private readonly byte[] readBuffer;

		private long totalBytes;

		private byte[] writeBuffer = new byte[131072];

		public RemoteCommandWriter(ISshChannel channel, int bufferSize, IBuildLogHost logHost, int baseOffset)
		{
			this.logHost = logHost;
			this.baseOffset = baseOffset;
			this.channel = channel;
			readBuffer = new byte[bufferSize];
		}

		/// <summary>
		/// A count of -1 means the whole array. Data at least as large as the buffer goes straight
		/// to the channel, but only when nothing is buffered, which keeps bytes in order. Otherwise
		/// bytes are copied in and the buffer is written out each time it fills. For example, with
		/// 131000 bytes buffered, a 100-byte write copies 72, sends the full 131072, then buffers
		/// the last 28.
		/// </summary>
		private void WriteBytes(byte[] data, int offset = 0, int count = -1)
		{
			if (count == -1)
			{
				count = data.Length;
			}
			while (count > 0)
			{
				if (count >= writeBuffer.Length && bufferedCount == 0)
				{
					channel.p.Write(data, offset, count);
					break;
				}
				while (bufferedCount < writeBuffer.Length && count > 0)
				{
					writeBuffer[bufferedCount++] = data[offset];
					offset++;
					count--;
				}
				if (bufferedCount == writeBuffer.Length)
				{
					channel.p.Write(writeBuffer, 0, bufferedCount);
					bufferedCount = 0;
				}
			}
		}

		public void Flush()
		{
			if (bufferedCount > 0)
			{
				channel.p.Write(writeBuffer, 0, bufferedCount);
				bufferedCount = 0;
			}
		}

		public void Dispose()
		{
			Flush();
		}

		public void WriteCommandWithPath(ActionCode code, string path)
		{
			WriteBytes(new byte[1] { (byte)code }, 0);
			WriteStringValue(path);
		}

		public void WriteCommand(ActionCode code)
		{
			WriteBytes(new byte[1] { (byte)code }, 0);
		}

		public void WriteStringValue(string value)
		{
			// A null value is sent as a zero-length string.
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			WriteInt(bytes.Length);
			WriteBytes(bytes, 0, bytes.Length);
		}

		public void WriteInt(int value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		/// <summary>
		/// Sends a TransferFile command made of operation.g plus baseOffset, the file mode (493
		/// when the log host gives none), the remote path, and then the content as int-prefixed
		/// chunks closed by a zero-length chunk. An empty file sends only that closing 0. The
		/// returned RemoteOperation is built from the number of bytes actually sent.
		/// </summary>
		public FileOperationRunner.RemoteOperation TransferFile(string remotePath, InstallPath localFile, ref SourceLocation progress, IBuildGraphService graph)
		{
			using (FileOperationRunner.o1 source = graph.Compose(localFile))
			{
				long size = source.d();
				FileOperationRunner.RemoteOperation operation = new FileOperationRunner.RemoteOperation(0L, size);
				long transferred = 0L;
				WriteCommand(ActionCode.TransferFile);
				WriteInt(operation.g + baseOffset);
				int? mode = logHost?.FileModeManager?.GetFileMode(localFile);
				int value = (mode.HasValue ? mode.GetValueOrDefault() : 493);
				WriteInt(value);
				WriteStringValue(remotePath);
				while (true)
				{
					try
					{
						int read = source.b_2(readBuffer, readBuffer.Length);
						transferred += read;
						WriteInt(read);
						if (read == 0)
						{
							progress.f++;
							return new FileOperationRunner.RemoteOperation(transferred, operation.c);
						}
						WriteBytes(readBuffer, 0, read);
						totalBytes += read;
						logHost?.OnProgressUpdated(new ProgressInfo
						{
							f = remotePath,
							e = totalBytes,
							b = progress.i,
							g = BuildStage.Compiling
						});
					}
					catch
					{
						// If a read fails midway, a zero-length chunk still closes this file so
						// the commands after it stay aligned. CollectItems catches the rethrown
						// exception, logs CannotReadLocalFile and continues.
						WriteInt(0);
						throw;
					}
				}
			}
		}
	}

	/// <summary>
	/// The declaration order fixes each command's byte value, for example TransferFile is 4 and
	/// EndOfList is 10.
	/// </summary>
	private enum ActionCode
	{
		Reserved,
		CreateAndEnterDirectory,
		EnterDirectory,
		GoToParentDirectory,
		TransferFile,
		DeleteTargetFile,
		DeleteEmptyDirectory,
		DeleteDirectoryRecursively,
		CreateSymlink,
		PrintStderrMessage,
		EndOfList
	}

	private SshConnectionWorker worker;

	private DeploymentPlan plan;

	private IBuildLogHost logHost;

	private readonly IFileSink fileSink;

	private readonly string toolPath;

	private readonly ISshChannel channel;

	public SyncOptions options;

	/// <summary>
	/// WaitForBanner matches these UTF-8 bytes exactly, including the trailing newline.
	/// </summary>
	private const string ReadyBanner = "DravidorSync v1.2 Ready\n";

	/// <summary>
	/// Set by GetResult for plans that are not uploads; BuildPlan refuses to run without it.
	/// </summary>
	private bool readyForFileList;

	/// <summary>
	/// True once a session header has been sent, so CollectItems does not send its own header.
	/// </summary>
	private bool actionStreamStarted;

	/// <summary>
	/// Blocks until the banner is read, so construction fails if the remote tool exits first.
	/// </summary>
	public SyncEngine(SshConnectionWorker worker, DeploymentPlan plan, IBuildLogHost logHost, IFileSink fileSink, SyncOptions options, string toolPath, IExpressionResolver resolver)
	{
		this.worker = worker;
		this.options = options;
		this.plan = plan;
		this.logHost = logHost;
		this.fileSink = fileSink;
		this.toolPath = toolPath;
		IDescribable description = null;
		// Hooks are resolved only when the plan includes UseSyncHooks. A resolved description
		// replaces toolPath as the command given to worker.l2; otherwise toolPath is used
		// unchanged.
		if ((plan.Options & OverwriteMode.UseSyncHooks) != 0)
		{
			description = resolver?.ResolveExpression(this.toolPath);
		}
		channel = this.worker.l2(description?.Description ?? this.toolPath, null, SortOrder2.Ascending);
		description?.Configure(channel, this.toolPath);
		channel.g1 = true;
		WaitForBanner(channel);
	}

	/// <summary>
	/// Call this once after construction and before CollectItems or BuildPlan. It writes the
	/// header, reads the remote file set with a 64 KiB buffer while forwarding reader warnings,
	/// then sets the flag for the matching next step.
	/// </summary>
	public RemoteFileSet GetResult()
	{
		SendHeader(channel);
		RemoteFileSet.RemoteFileSetReader reader = new RemoteFileSet.RemoteFileSetReader(new BufferedReader(channel, 65536), plan.Timeout.b);
		reader.WarningRaised += OnRemoteWarning;
		RemoteFileSet result = reader.ReadRemoteFileSet();
		if (plan.Source == SyncDirection.Upload)
		{
			actionStreamStarted = true;
		}
		else
		{
			readyForFileList = true;
		}
		return result;
	}

	public void CollectItems(List<SyncActionList.SyncAction> actions, List<InstallPath> files, ref SourceLocation progress, IBuildGraphService graph)
	{
		WarningRelay relay = new WarningRelay();
		relay.owner = this;
		relay.actions = actions;
		if (!actionStreamStarted)
		{
			List<byte> header = new List<byte>();
			// Without an earlier header, only a code byte 2 and the destination string are sent.
			header.AddRange(new byte[1] { 2 });
			WriteString(header, plan.Destination);
			channel.b1.Write(header.ToArray(), 0, header.Count);
			actionStreamStarted = true;
		}
		relay.results = null;
		relay.symlinks = null;
		// Results and symlinks are tracked only when a file sink exists and the overwrite trigger
		// is LocalCache; otherwise nothing is reported to the sink afterwards.
		if (fileSink != null && plan.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache)
		{
			relay.results = new FileOperationRunner.RemoteOperation[files.Count];
			relay.symlinks = new Dictionary<int, KeyValuePair<string, string>>();
		}
		// The monitor is attached before any command is written, so it also receives the records
		// sent in reply to the first commands.
		RemoteOutputMonitor monitor = new RemoteOutputMonitor(this, channel);
		monitor.OnStderrLine += relay.OnStderr;
		monitor.OnDataCorrupted += relay.OnCorrupt;
		monitor.OnError += relay.OnItemError;
		using (RemoteCommandWriter writer = new RemoteCommandWriter(channel, options.BufferSize, logHost, plan.Timeout.b))
		{
			// index counts every action, including those that send nothing, so it matches the
			// itemIndex the remote uses in its error records.
			int index = -1;
			foreach (SyncActionList.SyncAction item in relay.actions)
			{
				index++;
				switch (item.Type)
				{
				case SyncActionList.ActionType.CreateAndEnterDirectory:
					writer.WriteCommandWithPath(ActionCode.CreateAndEnterDirectory, item.Content);
					break;
				case SyncActionList.ActionType.EnterDirectory:
					writer.WriteCommandWithPath(ActionCode.EnterDirectory, item.Content);
					break;
				case SyncActionList.ActionType.GoToParentDirectory:
					writer.WriteCommand(ActionCode.GoToParentDirectory);
					break;
				case SyncActionList.ActionType.TransferFile:
					try
					{
						// The action's NumericID indexes both files and results.
						FileOperationRunner.RemoteOperation operation = writer.TransferFile(item.Content, files[item.NumericID], ref progress, graph);
						if (relay.results != null)
						{
							relay.results[item.NumericID] = operation;
						}
					}
					catch (Exception ex)
					{
						logHost?.OnWarning(new SyncError
						{
							Cause = ex,
							Warning = new SyncWarning(QuickSyncWarningType.CannotReadLocalFile, files[item.NumericID].h, 0)
						});
					}
					break;
				case SyncActionList.ActionType.DeleteTargetFile:
					writer.WriteCommandWithPath(ActionCode.DeleteTargetFile, item.Content);
					break;
				case SyncActionList.ActionType.DeleteEmptyTargetDirectory:
					writer.WriteCommandWithPath(ActionCode.DeleteEmptyDirectory, item.Content);
					break;
				case SyncActionList.ActionType.DeleteTargetDirectoryRecursively:
					writer.WriteCommandWithPath(ActionCode.DeleteDirectoryRecursively, item.Content);
					break;
				case SyncActionList.ActionType.CreateRemoteSymlink:
				{
					// Symlink content holds two fields split at a newline. Only the file name of
					// the first field is sent as the command path, the second field follows as an
					// extra string, and the full pair is kept by action index for the sink.
					KeyValuePair<string, string> keyValuePair = SizeFormatter.SplitString(item.Content, '\n', null, null);
					if (keyValuePair.Key == null || keyValuePair.Value == null)
					{
						throw new Exception("Invalid queued symlink: " + item.Content);
					}
					string text = PathHelper.GetFileName(keyValuePair.Key);
					if (relay.symlinks != null)
					{
						lock (relay.symlinks)
						{
							relay.symlinks[index] = keyValuePair;
						}
					}
					writer.WriteCommandWithPath(ActionCode.CreateSymlink, text);
					writer.WriteStringValue(keyValuePair.Value);
					break;
				}
				case SyncActionList.ActionType.PrintStderrMessage:
					writer.WriteCommandWithPath(ActionCode.PrintStderrMessage, item.Content);
					break;
				}
			}
			writer.WriteCommand(ActionCode.EndOfList);
			// The flush must come before the wait, otherwise EndOfList could still sit in the
			// buffer; WaitForExit throws if no exit arrives within TimeoutMs.
			writer.Flush();
			monitor.WaitForExit(options.TimeoutMs);
		}
		if (relay.results == null)
		{
			return;
		}
		for (int i = 0; i < relay.results.Length; i++)
		{
			// An entry is passed on only when its i is true and its file had no remote error
			// record.
			if (relay.results[i].i && !relay.failedFiles.Contains(i))
			{
				fileSink.b_2(i, relay.results[i]);
			}
		}
		// Symlinks that OnItemError did not remove are reported under paths built from plan.Target
		// and each pair's first field.
		InstallPath root = InstallPath.e(plan.Target);
		foreach (KeyValuePair<int, KeyValuePair<string, string>> item2 in relay.symlinks)
		{
			fileSink.a_2(root.i(item2.Value.Key), item2.Value.Value);
		}
	}

	/// <summary>
	/// Both directory-navigation actions map to UnreadableRemoteDirectory and both directory-delete
	/// actions map to CannotRemoveTargetDirectory; any unlisted type becomes UnknownRemoteAction.
	/// </summary>
	public static QuickSyncWarningType MapWarningType(SyncActionList.ActionType actionType)
	{
		switch (actionType)
		{
		case SyncActionList.ActionType.CreateAndEnterDirectory:
			return QuickSyncWarningType.CannotCreateTargetDirectory;
		case SyncActionList.ActionType.EnterDirectory:
		case SyncActionList.ActionType.GoToParentDirectory:
			return QuickSyncWarningType.UnreadableRemoteDirectory;
		case SyncActionList.ActionType.TransferFile:
			return QuickSyncWarningType.CannotCreateTargetFile;
		case SyncActionList.ActionType.DeleteTargetFile:
			return QuickSyncWarningType.CannotDeleteTargetFile;
		case SyncActionList.ActionType.DeleteEmptyTargetDirectory:
		case SyncActionList.ActionType.DeleteTargetDirectoryRecursively:
			return QuickSyncWarningType.CannotRemoveTargetDirectory;
		case SyncActionList.ActionType.CreateRemoteSymlink:
			return QuickSyncWarningType.CreateSymlinkFailed;
		default:
			return QuickSyncWarningType.UnknownRemoteAction;
		}
	}

	/// <summary>
	/// Sends the buffer size, then the byte length of the ID list (4 per TransferFile action, so 12
	/// for three files), then the IDs themselves. Actions of other types are left out.
	/// </summary>
	public IPageReader BuildPlan(IEnumerable<SyncActionList.SyncAction> actions)
	{
		if (!readyForFileList)
		{
			throw new Exception("Remote DravidorSync instance is not ready to receive the file list");
		}
		List<byte> list = new List<byte>();
		foreach (SyncActionList.SyncAction item in actions)
		{
			if (item.Type == SyncActionList.ActionType.TransferFile)
			{
				list.AddRange(BitConverter.GetBytes(item.NumericID));
			}
		}
		int count = options.BufferSize;
		channel.b1.Write(BitConverter.GetBytes(count), 0, 4);
		channel.b1.Write(BitConverter.GetBytes(list.Count), 0, 4);
		channel.b1.Write(list.ToArray(), 0, list.Count);
		return new RemoteTransferSession(channel);
	}

	/// <summary>
	/// Reads one byte at a time and keeps a sliding window as long as the banner, so any output
	/// before the banner is skipped. A read that does not return exactly 1 byte throws.
	/// </summary>
	private static void WaitForBanner(ISshChannel channel)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(ReadyBanner);
		List<byte> list = new List<byte>();
		byte[] buffer = new byte[1];
		do
		{
			if (channel.p.Read(buffer, 0, 1) != 1)
			{
				throw new Exception("Remote DravidorSync instance exited unexpectedly");
			}
			list.Add(buffer[0]);
			while (list.Count > bytes.Length)
			{
				list.RemoveAt(0);
			}
		}
		while (!list.SequenceEqual(bytes));
	}

	/// <summary>
	/// The header is laid out as the kind byte, the flags int, the include count, the exclude
	/// count, the destination string, then every include mask and every exclude mask. A null mask
	/// array falls back to PathMask.DefaultMasks for both its count and its body, so each count
	/// matches what follows. Upload plans always set DryRun.
	/// </summary>
	private void SendHeader(ISshChannel channel)
	{
		List<byte> list = new List<byte>();
		SessionKind kind = (plan.Source == SyncDirection.Upload) ? SessionKind.Upload : SessionKind.Download;
		list.Add((byte)kind);
		OptionFlags flags = OptionFlags.None;
		if ((plan.Options & OverwriteMode.f) == OverwriteMode.f)
		{
			flags |= OptionFlags.Verbose;
		}
		if (plan.Source == SyncDirection.Upload)
		{
			flags |= OptionFlags.DryRun;
		}
		list.AddRange(BitConverter.GetBytes((int)flags));
		list.AddRange(BitConverter.GetBytes(plan.Includes?.Length ?? PathMask.DefaultMasks.Length));
		list.AddRange(BitConverter.GetBytes(plan.Excludes?.Length ?? PathMask.DefaultMasks.Length));
		WriteString(list, plan.Destination);
		foreach (PathMask mask in plan.Includes ?? PathMask.DefaultMasks)
		{
			WriteMask(list, mask);
		}
		foreach (PathMask mask2 in plan.Excludes ?? PathMask.DefaultMasks)
		{
			WriteMask(list, mask2);
		}
		channel.b1.Write(list.ToArray(), 0, list.Count);
	}

	private static void WriteMask(List<byte> buffer, PathMask mask)
	{
		// Writes 1 when mask.Action is 0 and 0 otherwise; a null pattern is sent as ".*".
		int value = ((mask.Action != 0) ? 0 : 1);
		buffer.AddRange(BitConverter.GetBytes(value));
		WriteString(buffer, mask.Pattern?.ToString() ?? ".*");
	}

	private static void WriteString(List<byte> buffer, string value)
	{
		// value must not be null here, because unlike WriteStringValue this method has no
		// empty-string fallback.
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		buffer.AddRange(BitConverter.GetBytes(bytes.Length));
		buffer.AddRange(bytes);
	}

	public void Dispose()
	{
		channel.Dispose();
	}

	/// <summary>
	/// Forwards warnings raised while the remote file set is being read.
	/// </summary>
	private void OnRemoteWarning(SyncWarning warning)
	{
		logHost?.OnWarning(new SyncError
		{
			Warning = warning
		});
	}
}
