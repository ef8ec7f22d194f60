/*
 * Runs an external unwinding tool as a child process with all three standard streams redirected.
 * Send writes binary requests to its stdin, and a dedicated thread parses its stdout. Replies are
 * records tagged by one byte: stack traces are raised through StackReceived, and address, source
 * file and function records go into the shared AddressInfoStore. Start must be called once before
 * Send; it launches the process, forwards stderr lines to Log as errors, attaches the process to a
 * job object and starts the reader thread. IsRunning turns false when either the process exits or
 * the reader thread stops, for example after a malformed reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// This class runs lldb-mi.exe to do unwinding (required for sampling profiling).
/// </summary>
class UnwinderEngine : IDisposable
{
	JobObject m_JobProcessAttacher;
	Process m_Process;
	Thread m_ProcessThread;
	bool m_Shutdown;
	bool m_Started;
	readonly AddressInfoStore m_Database;

	public delegate void StackTraceHandler(ulong[] f);

	enum RecordKind
	{
		StackTrace,
		AddressInfo,
		SourceFile,
		SourceFileInfo,
	}

	public UnwinderEngine(string toolPath, string symbolFilePath, AddressInfoStore db)
	{
		m_Process = new Process();
		m_Process.StartInfo.FileName = toolPath;
		m_Process.StartInfo.Arguments = $"--app:com.dravidor.unwinder_engine \"{symbolFilePath}\" -";
		m_Process.StartInfo.CreateNoWindow = true;
		m_Process.StartInfo.UseShellExecute = false;
		m_Process.StartInfo.RedirectStandardError = true;
		m_Process.StartInfo.RedirectStandardInput = true;
		m_Process.StartInfo.RedirectStandardOutput = true;
		m_ProcessThread = new Thread(ProcessHandler);
		m_Database = db;
	}
	
	/// <summary>
	/// A 1 KB cache over a stream. m_EndPos is the count of cached bytes left from m_Begin, not an
	/// end index. ReadExact serves cached bytes first and then refills. With force it keeps reading
	/// until the target length or the end of the stream; without force it does at most one raw
	/// read. When the stream ends before anything is read, it returns the stream's own result.
	/// </summary>
	public class BufferedReader
	{
		int m_Begin, m_EndPos;
		readonly Stream m_FeedStream;
		readonly byte[] m_Buffer = new byte[1024];

		public BufferedReader(Stream stream) { m_FeedStream = stream; }

		public int ReadExact(byte[] buffer, int offset, int targetLenth, bool force)
		{
			int remaining = targetLenth;
			bool triedReadingRaw = false;
			int totalRead = 0;
			while (true)
			{
				int copyCount = Math.Min(m_EndPos, remaining);
				if (copyCount > 0)
				{
					Array.Copy(m_Buffer, m_Begin, buffer, offset, copyCount);
					totalRead += copyCount;
					offset += copyCount;
					remaining -= copyCount;
					m_Begin += copyCount;
					m_EndPos -= copyCount;
				}
				if (remaining == 0)
					return totalRead;

				if (triedReadingRaw && !force)
					return totalRead;

				// A refill happens only once the cache is empty, so restarting at index 0 loses
				// nothing.
				m_Begin = 0;
				int newLen = m_FeedStream.Read(m_Buffer, 0, m_Buffer.Length);
				m_EndPos = Math.Max(newLen, 0);
				if (newLen <= 0)
					return (totalRead != 0) ? totalRead : newLen;

				triedReadingRaw = true; //We don't want to block if the target stream expected more than we already read and cached
			}
		}
	}

	/// <summary>
	/// Any short read throws, which is logged and ends the thread, so IsRunning turns false. An
	/// unknown tag is logged and also ends the thread.
	/// </summary>
	void ProcessHandler()
	{
		var reader = new BufferedReader(m_Process.StandardOutput.BaseStream);

		try
		{
			var hdr = new byte[128];

			while (!m_Shutdown)
			{
				if (reader.ReadExact(hdr, 0, 1, true) != 1)
					throw new Exception("Could not read unwinding record header");

				if (hdr[0] == (byte)RecordKind.StackTrace)
				{
					if (reader.ReadExact(hdr, 1, 7, true) != 7)
						throw new Exception("Could not read stack trace record header");

					// Bytes 0..7 are now the tag plus 7 header bytes. On a little-endian host,
					// shifting by 8 drops the tag and keeps bytes 1..3 as the frame count. For
					// example, 00 03 00 00 gives 0x300 >> 8 = 3 frames, which means 24 bytes
					// follow.
					var n = BitConverter.ToInt32(hdr, 0) >> 8;
					ulong[] addresses = new ulong[n];
					// The buffer grows when needed and is reused for later records.
					if (hdr.Length < n * 8)
						hdr = new byte[n * 8];

					if (reader.ReadExact(hdr, 0, n * 8, true) != n * 8)
						throw new Exception("Could not read stack frames");

					for (int i = 0; i < n; i++)
						addresses[i] = BitConverter.ToUInt64(hdr, i * 8);
					StackReceived?.Invoke(addresses);
				}
				else if (hdr[0] == (byte)RecordKind.AddressInfo)
				{
					// Layout: a 64-bit address, then symbol ID, source file ID and line as 32-bit
					// ints.
					if (reader.ReadExact(hdr, 0, 20, true) != 20)
						throw new Exception("Could not read address info header");
					var address = BitConverter.ToUInt64(hdr, 0);
					int symbolID = BitConverter.ToInt32(hdr, 8);
					int sourceFileID = BitConverter.ToInt32(hdr, 12);
					int lineNumber = BitConverter.ToInt32(hdr, 16);
					m_Database.SetLineInfo(address, lineNumber, symbolID, sourceFileID);
				}
				else if (hdr[0] == (byte)RecordKind.SourceFile)
				{
					// Layout: file ID and name length, followed by that many UTF-8 bytes.
					if (reader.ReadExact(hdr, 0, 8, true) != 8)
						throw new Exception("Could not read file info record");
					int fileID = BitConverter.ToInt32(hdr, 0);
					int fileNameLength = BitConverter.ToInt32(hdr, 4);
					if (hdr.Length < fileNameLength)
						hdr = new byte[fileNameLength];
					if (reader.ReadExact(hdr, 0, fileNameLength, true) != fileNameLength)
						throw new Exception("Could not file path");
					m_Database.SetSourceFile(fileID, Encoding.UTF8.GetString(hdr, 0, fileNameLength));
				}
				else if (hdr[0] == (byte)RecordKind.SourceFileInfo)
				{
					// Layout: a 64-bit function address, file ID and name length, followed by a
					// UTF-8 function name.
					if (reader.ReadExact(hdr, 0, 16, true) != 16)
						throw new Exception("Could not read file info record");
					var functionAddress = BitConverter.ToUInt64(hdr, 0);
					int fileID = BitConverter.ToInt32(hdr, 8);
					int fileNameLength = BitConverter.ToInt32(hdr, 12);
					if (hdr.Length < fileNameLength)
						hdr = new byte[fileNameLength];
					if (reader.ReadExact(hdr, 0, fileNameLength, true) != fileNameLength)
						throw new Exception("Could not file path");

					m_Database.SetFunction(fileID, functionAddress, Encoding.UTF8.GetString(hdr, 0, fileNameLength));
				}
				else
				{
					Log?.Invoke($"Unexpected reply from the unwinding engine: 0x{hdr[0]:x2}", true);
					return;
				}
			}

		}
		catch (Exception ex)
		{
			Log?.Invoke("Error processing unwinding engine output: " + ex.Message, true);
		}
	}


	public void Start(int ms = 5000)
	{
		// A second call throws, because the process and thread can only be started once.
		if (m_Started)
			throw new Exception("Unwinding engine already started");

		Log?.Invoke(m_Process.StartInfo.FileName + " " + m_Process.StartInfo.Arguments, false);
		m_Process.Start();
		m_Process.ErrorDataReceived += OnErrorDataReceived;
		m_Process.BeginErrorReadLine();
		m_JobProcessAttacher = new JobObject(true, new[] { m_Process });
		m_ProcessThread.Start();
		m_Started = true;
	}

	private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
			Log?.Invoke(e.Data, true);
	}

	/// <summary>
	/// Closing stdin ends the tool's input, and the process is killed if it has not exited within
	/// 100 ms. m_Shutdown stops the reader loop after its current record.
	/// </summary>
	public void Dispose()
	{
		m_Shutdown = true;
		m_Process.StandardInput.Close();
		if (!m_Process.WaitForExit(100))
			m_Process.Kill();
		m_JobProcessAttacher?.Dispose();
	}

	public bool IsRunning => !m_Process.HasExited && m_ProcessThread.IsAlive;

	public event LogHandler Log;
	public event StackTraceHandler StackReceived;

	public void Send(byte[] registerData)
	{
		m_Process.StandardInput.BaseStream.Write(registerData, 0, registerData.Length);
	}
}
