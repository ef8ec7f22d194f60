/*
 * Adapts an `ICustomRemoteTarget` to the command-context interface by forwarding file transfers,
 * reads and command launches to the target and its optional extension interfaces. Optional
 * features are found by casting `Target`. When a cast fails, members either return false or null,
 * or throw `NotSupportedException`. Launched remote commands are wrapped in `RemoteCommandProcess`
 * or `RemoteCommandPipe`, whose event handlers relay output and exit codes to the caller's
 * listener. `TransferCallbacks` converts the caller's progress, output and error delegates into
 * the target's `ILongOperationCallbacks`. Disposing the wrapper disposes the target it owns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BSPEngine;
using ZalmeZa;
using ZalmeZa.Commands;
using MeldeTia;
using VisualGDB.Backend;
using VisualGDBExtensibility;

class CustomRemoteTargetWrapper : ICommandContext, IDisposable
{
	public readonly ICustomRemoteTarget Target;

	public CustomRemoteTargetWrapper(ICustomRemoteTarget target)
	{
		this.Target = target;
	}

	public ExpectedEnvironmentStyle  Style
	{
		get{ return Target.ExpectedEnvironmentStyle; }
	}

	public string ToolName
	{
		get{ return Target.TemporaryPath; }
	}

	public void Reset()
	{
	}

	/// <summary>
	/// Needs `ILegacyBulkTransferTarget`. Any exception from the tarball transfer is returned as
	/// `errorInfo` with false rather than propagated.
	/// </summary>
	public bool  TryResolve(string remoteDirectory, string remoteArchive, string localArchive, out string errorInfo, OutputLineHandler2 outputInfoCallback)
	{
		try
		{
			ILegacyBulkTransferTarget bulkTarget = Target as ILegacyBulkTransferTarget;
			if(bulkTarget == null)
			{
				errorInfo = "Custom target does not implement ILegacyBulkTransferTarget";
				return false;
			}
			bulkTarget.CreateAndRetrieveTarball(remoteDirectory, remoteArchive, localArchive, new TransferCallbacks(outputInfoCallback, null, null));
			errorInfo = null;
			return true;
		}
		catch(Exception ex)
		{
			errorInfo = ex.Message;
			return false;
		}
	}

	public ISession CreateSession(IPipeEventListener owner, string cwd)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Returns null, with `remotePath` null, when the target lacks `ICustomRemoteTargetEx`, yields
	/// no console, or throws. On success `remotePath` is the console's path.
	/// </summary>
	public ISession CreateCommand(IPipeEventListener owner, out string remotePath)
	{
		ICustomRemoteTargetEx cex = Target as VisualGDBExtensibility.ICustomRemoteTargetEx;

		remotePath = null;
		if(cex == null)
			return null;

		try
		{
			IRemoteConsole con = cex.CreateVirtualConsole();
			if(con == null)
				return null;
			remotePath = con.Path;
			return new RemoteCommandPipe(con, owner);
		}
		catch
		{
			return null;
		}
	}

	public void Dispose()
	{
		Target.Dispose();
	}

	/// <summary>
	/// Stdout maps to Stdout and Stderr maps to Stderr2; any other stream type falls back to
	/// Stdout.
	/// </summary>
	private static ReceiveSource StreamFromCommandStreamType(VisualGDBExtensibility.CommandStreamType type)
	{
		return type == VisualGDBExtensibility.CommandStreamType.Stdout ? ReceiveSource.Stdout : type == VisualGDBExtensibility.CommandStreamType.Stderr ? ReceiveSource.Stderr2 : ReceiveSource.Stdout;
	}

	private class RemoteCommandProcess : IConnection, IDisposable
	{
		private ControllerBase m_Console;
		private VisualGDBExtensibility.IRemoteCommand m_Command;
		/// <summary>
		/// One partial-line buffer per stream: index 0 for Stdout, index 1 for everything else.
		/// </summary>
		private string[] m_Line;

		/// <summary>
		/// Appends the chunk to that stream's buffer and emits every complete line without its
		/// trailing '\r'. For example, buffer "ab" plus "c\r\nde" emits "abc" and keeps "de" for
		/// the next chunk.
		/// </summary>
		public void  AppendOutput(string line, ReceiveSource source)
		{
			int index = source == ReceiveSource.Stdout ? 0 : 1;

			this.m_Line[index] += line;
			int start = 0, end = this.m_Line[index].IndexOf('\n');
			while(end != -1)
			{
				string t = this.m_Line[index].Substring(start, end - start).TrimEnd('\r');
                this.m_Console.OnTextReceived(this, source, t);
				start = end + 1;
				end = this.m_Line[index].IndexOf('\n', end + 1);
			}

			if(start >= this.m_Line[index].Length)
				this.m_Line[index] = "";
			else
				this.m_Line[index] = this.m_Line[index].Substring(start);
		}

		public RemoteCommandProcess(VisualGDBExtensibility.IRemoteCommand cmd, ControllerBase console)
		{
			this.m_Line = new string[]{"", ""};
			this.m_Command = cmd;
			this.m_Console = console;
			// Both handlers are attached before `Start`, so output and exit events raised once the
			// command runs reach the console.
			cmd.CommandExited += delegate(IRemoteCommand _cmd, int? _exitCode)
			{
			    console.OnPipeClosed(this, _exitCode);
			};
		
			cmd.TextReceived += delegate(IRemoteCommand _cmd, string text, CommandStreamType _type)
			{   
			    AppendOutput(text, StreamFromCommandStreamType(_type));
			};
					
			cmd.Start();
		}

		public bool IsOpen
		{
			get{ return this.m_Command.CanSendCtrlC; }
		}

		public void Dispose()
		{
			m_Command.Dispose();
		}

		public void Close()
		{
			this.m_Command.FlushPendingOutputEvents();
		}

		public bool TryOpen()
		{
			return this.m_Command.SendCtrlC();
		}

		public void Send(string line)
		{
		    this.m_Command.SendInput(line + "\n");
		}
	}

	private class RemoteCommandPipe : ISession, IDisposable
	{
		private IPipeEventListener owner;
		private VisualGDBExtensibility.IRemoteCommand m_Command;
		private bool m_Disposed = false;

		public RemoteCommandPipe(VisualGDBExtensibility.IRemoteCommand cmd, IPipeEventListener owner)
		{
			this.m_Command = cmd;
			this.owner = owner;
		    
            // The owner learns of the pipe before any text or exit event can be delivered, because
            // `Start` comes last.
            owner.PipeCreated(this);
                
		    cmd.CommandExited += delegate(IRemoteCommand _cmd, int? _exitCode)
		    {
			    owner.PipeClosed(_exitCode);
				// `IsReady` turns true only once the remote command has exited.
				IsReady = true;
		    };

		    cmd.TextReceived += delegate(IRemoteCommand _cmd, string text, CommandStreamType _type)
		    {   
			    owner.TextReceived(text, StreamFromCommandStreamType(_type));
		    };
					
		    cmd.Start();
		}

		public bool IsConnected
		{
			get{ return m_Command.CanSendCtrlC; }
		}

		public void Dispose()
		{
		    m_Command.Dispose();
		}

		public bool TryConnect()
		{
			return m_Command.SendCtrlC();
		}

		public void Configure(string line)
		{
			 m_Command.SendInput(line);
		}

		public bool IsReady
		{
			get{return m_Disposed;}
			private set {m_Disposed = value;}
		}
	}

	/// <summary>
	/// Each constructor fills a different subset of handlers. Every Report method forwards only to
	/// the handlers that are non-null, so unset ones are skipped.
	/// </summary>
	private class TransferCallbacks : VisualGDBExtensibility.ILongOperationCallbacks
	{
		private ErrorHandler perFileCallback;
		private VisualGDBExtensibility.SimpleProgressHandler onProgress;
		private TransferProgressHandler progressHandler;
		private OutputLineHandler2 handler;
		private DualArgumentHandler<object, string> myCallback;
		private RemoteDirectoryCopier.ProgressHandler directoryProgressHandler;

		public TransferCallbacks(VisualGDBExtensibility.SimpleProgressHandler onProgress)
		{
			this.onProgress = onProgress;
		}

		public TransferCallbacks(OutputLineHandler2 outputHandler, TransferProgressHandler progressHandler, ErrorHandler perFileCallback)
		{
			this.handler = outputHandler;
			this.progressHandler = progressHandler;
			this.perFileCallback = perFileCallback;
		}

		public TransferCallbacks(RemoteDirectoryCopier.ProgressHandler onProgress, DualArgumentHandler<object, string> onError)
		{
			this.directoryProgressHandler = onProgress;
			this.myCallback = onError;
		}

		public void ReportFileError(string file, Exception ex)
		{
			if(perFileCallback != null)
				this.perFileCallback(file, ex);

			if(myCallback != null)
				this.myCallback(this, "Failed to transfer " + file + ": " + ex.Message);
		}

		public void ReportMultiFileProgress(string relativePath, int fileIndex, int fileCount, long bytesDone, long bytesTotal)
		{
			if(this.progressHandler != null)
				this.progressHandler(fileIndex, fileCount, bytesDone, bytesTotal);

			if(this.onProgress != null)
				this.onProgress(bytesDone, bytesTotal);

			if(this.directoryProgressHandler != null)
				this.directoryProgressHandler(new RemoteDirectoryCopier.ProgressInfo(RemoteDirectoryCopier.ProgressKind.Transferring, relativePath, fileIndex, fileCount, bytesDone, bytesTotal));
		}
		public void ReportOutputLine(string line)
		{
			if(this.handler != null)
				this.handler(line, OutputLineType.Raw);
		}
		public void ReportSimpleProgress(long bytesDone, long bytesTotal)
		{
			if(this.progressHandler != null)
				this.progressHandler(0, 0, bytesDone, bytesTotal);

			if(this.onProgress != null)
				this.onProgress(bytesDone, bytesTotal);
		}
	}
	
	public IConnection StartProcess(ControllerBase owner, string command, string workingDir, string stdinString, ExpandedEnvironment environment, CommandFlags flags)
	{
		// A null environment or record list yields null records. Otherwise each record is copied
		// into a key/value pair for the target.
		EnvironmentVariableRecord[] records = environment?.Records?.Select(record => new EnvironmentVariableRecord { Key = record.VariableName, Value = record.Value }).ToArray();
		VisualGDBExtensibility.IRemoteCommand remoteCommand = this.Target.CreateRemoteCommand(command, workingDir, stdinString, records, flags);
		if(remoteCommand == null)
		{
			// A null command from the target is treated as failure and thrown, rather than
			// returned as null.
			throw new Exception("Failed to create a custom remote command");
		}
		return new RemoteCommandProcess(remoteCommand, owner);
	}

    public ISession LaunchCommand(IPipeEventListener owner, string command, string workingDir, string stdinString, ExpandedEnvironment environment, CommandFlags flags)
    {
        EnvironmentVariableRecord[] records = environment?.Records?.Select(record => new EnvironmentVariableRecord { Key = record.VariableName, Value = record.Value }).ToArray();
        VisualGDBExtensibility.IRemoteCommand remoteCommand = this.Target.CreateRemoteCommand(command, workingDir, stdinString, records, flags);
        if(remoteCommand == null)
        {
            throw new Exception("Failed to create a custom remote command");
        }
        return new RemoteCommandPipe(remoteCommand, owner);
    }

	/// <summary>
	/// Reads at most `maxSize` bytes from the start of the remote file. Throws when the target
	/// lacks `ICustomRemoteTargetEx`.
	/// </summary>
	public byte[] ExportBytes(string remotePath, int maxSize)
	{
		ICustomRemoteTargetEx reader = Target as ICustomRemoteTargetEx;
		if(reader == null)
			throw new NotSupportedException();
		return reader.ReadFileHeader(remotePath, maxSize);
	}

		/// <summary>
		/// Downloads one file. Failures become false with the exception message in `errorInfo`.
		/// </summary>
		public bool TryExecute(string remotePath, string localPath, out string errorInfo, VisualGDBExtensibility.SimpleProgressHandler transferCallback = null)
		{
			try
			{
				Target.RetrieveFile(remotePath, localPath, new TransferCallbacks(transferCallback));
				errorInfo = null;
				return true;
			}
			catch(Exception ex)
			{
				errorInfo = ex.Message;
				return false;
			}
		}

		public bool ExecuteTool(string remoteDirectory, IEnumerable<LocalUploadFile> folders, IEnumerable<FileEntry2> files, OutputLineHandler2 outputInfoCallback, TransferProgressHandler callback = null, ErrorHandler perFileCallback = null)
		{
			try
			{
				// Null folder or file lists count as empty; both are cast to `QueuedUploadedFile`
				// and sent as one sequence.
				Target.SendFiles(remoteDirectory, Enumerable.Cast<QueuedUploadedFile>((folders ?? new LocalUploadFile[]{}))
					.Concat(Enumerable.Cast<QueuedUploadedFile>(files ?? new FileEntry2[]{})),
					new TransferCallbacks(outputInfoCallback, callback, perFileCallback));
				return true;
			}
			catch(Exception ex)
			{
				// A failure is reported once through `perFileCallback` with an empty file name,
				// since the failing file is not known here.
				if(perFileCallback != null)
					perFileCallback("", ex);
				return false;
			}
		}

		public bool TransferDirectory(string directoryRemote, string directoryLocal,
			RemoteDirectoryCopier.ProgressHandler callbackObject, DualArgumentHandler<object, string> errorCallback, string statsFile,
			string[] extraDirectoriesToSkip, bool fullRescan)
		{
			// Returns false when the target has no bulk-transfer support, without transferring
			// anything.
			IBulkTransferTarget bt = this.Target as IBulkTransferTarget;
			if(bt == null)
				return false;
			
			bt.TransferDirectory(new TransferRemoteDirectoryRequest()
			{
				Upload = false,
				RemoteDirectory = directoryRemote,
				LocalDirectory = directoryLocal
			}, new TransferCallbacks(callbackObject, errorCallback));

			if(statsFile != null)
				BSPEngine.XmlTools.SaveObject(new DirectoryStatistics(), statsFile);
			return true;
		}

		public IBulkTransferTarget GetBulkTransferTarget()
		{
			return this.Target as IBulkTransferTarget;
		}
}
