using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace scp
{
	/// <summary>
	/// Copies files between this computer and the machine of an SSH session, one at a time in the
	/// order they were asked for, on a thread of its own. Downloads read the remote file through
	/// the session; uploads pipe the local file into "cat" on the remote side. Transfers can be
	/// paused and cancelled, and report their progress through their Context.
	/// </summary>
	public class TransferManager : IDisposable
	{
		public enum TransferStatus
		{
			Queued,
			Active,
			Done,
			Error,
			/// <summary>Cancelled or removed by the user; the transfer is dropped from the lists.</summary>
			DeletedByUser,
		}

		/// <summary>One transfer and its progress.</summary>
		public class Context
		{
			public string LocalFile { get; internal set; }
			public string RemoteFile { get; internal set; }
			/// <summary>True for a download, false for an upload.</summary>
			public bool Down { get; internal set; }
			/// <summary>Shows the downloaded file in its folder once it is done.</summary>
			public bool OpenWhenDone { get; internal set; }
			public long FullSize { get; internal set; }
			public long DoneSize { get; internal set; }
			/// <summary>Bytes a second over the transfer so far.</summary>
			public long TransferRate { get; internal set; }
			public TransferStatus Status { get; set; }
			/// <summary>Why the transfer failed; null unless Status is Error.</summary>
			public Exception Error { get; internal set; }

			internal Action<Context> CompletionHandler;
		}

		const int BufferSize = 65536;

		readonly object _Lock = new object();
		readonly Queue<Context> _Queue = new Queue<Context>();
		readonly ManualResetEvent _Resumed = new ManualResetEvent(true);
		Thread _Worker;
		bool _Disposed, _IsPaused;

		/// <summary>The session the files are copied over.</summary>
		public SshConnectionWorker Session { get; set; }

		/// <summary>Asks whether to replace a remote file that exists already; true replaces it.</summary>
		public Func<string, bool> OverwriteConfirmation { get; set; }

		/// <summary>While set, running transfers wait between blocks and queued ones do not start.</summary>
		public bool IsPaused
		{
			get => _IsPaused;
			set
			{
				_IsPaused = value;
				if (value)
					_Resumed.Reset();
				else
					_Resumed.Set();
			}
		}

		static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

		/// <summary>
		/// Queues the upload of a local file to a remote path. With confirmOverwrite, a remote file
		/// that exists already is replaced only when OverwriteConfirmation agrees; otherwise null is
		/// returned and nothing is queued.
		/// </summary>
		public Context AddUploadRequest(string localFile, string remoteFile, Action<Context> completionHandler, bool confirmOverwrite)
		{
			var session = Session ?? throw new InvalidOperationException("No SSH session to upload over");
			if (confirmOverwrite && OverwriteConfirmation != null && session.RunCommand("test -e " + Quote(remoteFile), out _, out _) == 0)
				if (!OverwriteConfirmation($"{remoteFile} already exists. Overwrite it?"))
					return null;

			return Enqueue(new Context
			{
				LocalFile = localFile,
				RemoteFile = remoteFile,
				Down = false,
				FullSize = new FileInfo(localFile).Length,
				CompletionHandler = completionHandler,
			});
		}

		/// <summary>Queues the download of a remote file to a local path (which it replaces).</summary>
		public Context AddDownloadRequest(string remoteFile, string localFile, Action<Context> completionHandler, bool openWhenDone)
		{
			if (Session == null)
				throw new InvalidOperationException("No SSH session to download over");
			return Enqueue(new Context
			{
				LocalFile = localFile,
				RemoteFile = remoteFile,
				Down = true,
				OpenWhenDone = openWhenDone,
				CompletionHandler = completionHandler,
			});
		}

		Context Enqueue(Context ctx)
		{
			lock (_Lock)
			{
				if (_Disposed)
					throw new ObjectDisposedException(nameof(TransferManager));
				ctx.Status = TransferStatus.Queued;
				_Queue.Enqueue(ctx);
				if (_Worker == null)
				{
					_Worker = new Thread(Run) { IsBackground = true, Name = "SCP transfers" };
					_Worker.Start();
				}
				else
					Monitor.Pulse(_Lock);
			}
			return ctx;
		}

		/// <summary>
		/// Stops the transfer (a running one at its next block) and marks it as removed by the user.
		/// </summary>
		public void CancelSCP(Context ctx)
		{
			if (ctx == null)
				return;
			lock (_Lock)
				ctx.Status = TransferStatus.DeletedByUser;
		}

		void Run()
		{
			while (true)
			{
				Context ctx;
				lock (_Lock)
				{
					while (_Queue.Count == 0 && !_Disposed)
						Monitor.Wait(_Lock);
					if (_Disposed)
						return;
					ctx = _Queue.Dequeue();
					if (ctx.Status != TransferStatus.Queued)
						continue;
				}

				_Resumed.WaitOne();
				lock (_Lock)
				{
					if (_Disposed)
						return;
					if (ctx.Status != TransferStatus.Queued)
						continue;
					ctx.Status = TransferStatus.Active;
				}

				try
				{
					if (ctx.Down)
						Download(ctx);
					else
						Upload(ctx);
					lock (_Lock)
						if (ctx.Status == TransferStatus.Active)
							ctx.Status = TransferStatus.Done;
					if (ctx.Down && ctx.OpenWhenDone && ctx.Status == TransferStatus.Done)
						ShowInFolder(ctx.LocalFile);
				}
				catch (Exception ex)
				{
					lock (_Lock)
					{
						if (ctx.Status == TransferStatus.Active)
						{
							ctx.Error = ex;
							ctx.Status = TransferStatus.Error;
						}
					}
				}

				try
				{
					ctx.CompletionHandler?.Invoke(ctx);
				}
				catch
				{
					// A failing handler must not stop the transfers queued after this one.
				}
			}
		}

		/// <summary>False once the transfer was cancelled or the manager disposed; waits while paused.</summary>
		bool ShouldContinue(Context ctx)
		{
			_Resumed.WaitOne();
			return !_Disposed && ctx.Status == TransferStatus.Active;
		}

		static void UpdateRate(Context ctx, Stopwatch timer)
		{
			double seconds = timer.Elapsed.TotalSeconds;
			if (seconds > 0)
				ctx.TransferRate = (long)(ctx.DoneSize / seconds);
		}

		void Download(Context ctx)
		{
			var timer = Stopwatch.StartNew();
			bool completed = false;
			try
			{
				using (var remote = Session.OpenRead(ctx.RemoteFile))
				using (var local = File.Create(ctx.LocalFile))
				{
					ctx.FullSize = remote.Length;
					var buffer = new byte[BufferSize];
					while (ShouldContinue(ctx))
					{
						int done = remote.Read(buffer, 0, buffer.Length);
						if (done <= 0)
						{
							completed = true;
							break;
						}
						local.Write(buffer, 0, done);
						ctx.DoneSize += done;
						UpdateRate(ctx, timer);
					}
				}
				if (completed && ctx.DoneSize < ctx.FullSize)
					throw new IOException($"The connection ended after {ctx.DoneSize} of {ctx.FullSize} bytes of {ctx.RemoteFile}");
			}
			finally
			{
				// A download that did not finish leaves no partial file behind.
				if (!completed)
				{
					try
					{
						File.Delete(ctx.LocalFile);
					}
					catch
					{
					}
				}
			}
		}

		void Upload(Context ctx)
		{
			var timer = Stopwatch.StartNew();
			using (var local = File.OpenRead(ctx.LocalFile))
			using (var channel = Session.StartCommand("cat > " + Quote(ctx.RemoteFile)))
			{
				ctx.FullSize = local.Length;
				var input = channel.InputStream;
				var buffer = new byte[BufferSize];
				int done;
				while ((done = local.Read(buffer, 0, buffer.Length)) > 0)
				{
					if (!ShouldContinue(ctx))
						return;
					input.Write(buffer, 0, done);
					ctx.DoneSize += done;
					UpdateRate(ctx, timer);
				}
				input.Flush();
				channel.CloseInput();
				channel.WaitForExit();
				if (channel.ExitCode != 0)
					throw new IOException($"Could not write {ctx.RemoteFile} (exit code {channel.ExitCode})");
			}
		}

		static void ShowInFolder(string file)
		{
			try
			{
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					Process.Start("explorer.exe", "/select,\"" + file + "\"");
				else
					Process.Start(Path.GetDirectoryName(file));
			}
			catch
			{
				// Not being able to show the folder does not make the download fail.
			}
		}

		/// <summary>Stops the transfers; queued ones are dropped and a running one ends at its next block.</summary>
		public void Dispose()
		{
			lock (_Lock)
			{
				_Disposed = true;
				foreach (var ctx in _Queue)
					ctx.Status = TransferStatus.DeletedByUser;
				_Queue.Clear();
				Monitor.PulseAll(_Lock);
			}
			_Resumed.Set();
		}
	}
}
