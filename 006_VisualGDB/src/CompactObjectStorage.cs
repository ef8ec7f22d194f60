/*
 * Holds a compact table that maps enum values to strings, plus two stream codecs.
 * EnumNameTable.Save writes a version word, the enum type's GUID, an array of cumulative end
 * offsets and the NUL-terminated UTF-8 strings. The constructor checks that header against the
 * same enum type, and the indexer slices each string out of the raw bytes using neighbouring
 * offsets. GzipCodec wraps GZipStream in-process. XzCodec drives an external xz executable through
 * redirected standard input and output, with a background thread working the pipe opposite the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.IO.Compression;
using System.Text;
using System.Linq;

/// <summary>
/// Lookups decode straight from the byte array handed to the constructor, so each indexer call
/// builds a new string and nothing is cached.
/// </summary>
public class EnumNameTable<TEnum>
{
    const int IndexedObjectStorageFormat = 1;

    readonly byte[] Data;
    /// <summary>
    /// HeaderOffset is where the offset array starts (byte 24), DataOffset is where the string
    /// bytes start, and TotalStrings is the number of offset slots.
    /// </summary>
    int HeaderOffset;
    int TotalStrings;
    int DataOffset;

    /// <summary>
    /// Slot i of the offset array holds the end of string i relative to the string area, so a
    /// missing or empty name repeats the previous value. Example: {0:"a", 2:"bc"} gives maxID 3,
    /// blobs "a\0" and "bc\0", and offsets 2, 2, 5. A null or empty dictionary writes a zero count
    /// and no strings.
    /// </summary>
    public static void Save(Dictionary<TEnum, string> dict, Stream s)
    {
        // The table has one slot for each value from 0 through the largest key, whether or not
        // every value is present.
        int maxID = dict == null || dict.Count == 0 ? 0 : dict.Keys.Max(a => Convert.ToInt32(a)) + 1;

        int[] offsets = new int[maxID];
        var strings = new List<byte[]>(maxID);

        int last = 0;
        for (int i = 0; i < maxID; i++)
        {
            byte[] bytes = null;
            string s1;

            if (dict.TryGetValue((TEnum)(object)i, out s1) && !string.IsNullOrEmpty(s1))
                strings.Add(bytes = Encoding.UTF8.GetBytes(s1 + "\0"));
            offsets[i] = last += bytes == null ? 0 : bytes.Length;
        }

        BinaryDataWriter w = new BinaryDataWriter(s, false);

        // Layout is a 4-byte version, a 16-byte GUID, a 4-byte slot count, then the offsets and
        // the string bytes; the constructor reads back these same positions.
        w.Write4(IndexedObjectStorageFormat);
        w.Write(typeof(TEnum).GUID.ToByteArray());
        w.Write4(offsets.Length);
        foreach (var o in offsets)
            w.Write4(o);
        foreach (var b in strings)
            w.Write(b);
    }
    /// <summary>
    /// Rejects blocks under 24 bytes (version, GUID and count), a different version, or the GUID of
    /// another enum type, so a table saved for one enum cannot be read as another.
    /// </summary>
    public EnumNameTable(byte[] data)
    {
        Data = data;
        if (data.Length < 16 + 4 + 4)
            throw new Exception("Data block too short");
        if (BitConverter.ToInt32(data, 0) != IndexedObjectStorageFormat)
            throw new Exception("Invalid format version: " + BitConverter.ToInt32(data, 0));

        if (!data.Skip(4).Take(16).SequenceEqual(typeof(TEnum).GUID.ToByteArray()))
            throw new Exception("Mismatching key type GUID");

        TotalStrings = BitConverter.ToInt32(data, 16 + 4);
        HeaderOffset = 16 + 4 + 4;
        DataOffset = HeaderOffset + TotalStrings * 4;
    }
    /// <summary>
    /// Returns the stored end offset for a slot, or defval outside 0..TotalStrings-1. The indexer
    /// relies on this for slot -1 (start 0) and for the slot past the end.
    /// </summary>
    int Offset(int index, int defval)
    {
        if (index < 0 || index >= TotalStrings)
            return defval;
        return BitConverter.ToInt32(Data, HeaderOffset + index * 4);
    }
    /// <summary>
    /// A string's bytes run from the previous slot's end to its own end. Tracing the Save example:
    /// index 2 spans DataOffset+2 to DataOffset+5, three bytes, returned as "bc" without the NUL.
    /// Index 1 has equal bounds and yields null, and index 0 starts at the string area itself.
    /// </summary>
    public string this[TEnum index]
    {
        get
        {
            int index1 = Convert.ToInt32(index);
            if (index1 < 0 || index1 > TotalStrings)
                return null;
            int start = DataOffset + Offset(index1 - 1, 0);
            int end = DataOffset + Offset(index1, Data.Length - DataOffset);

            if (start == end)
                return null;
            // Offsets pointing outside the block give null instead of an exception.
            if (start < 0 || end < 0 || start > end || end > Data.Length)
                return null;
            return Encoding.UTF8.GetString(Data, start, end - start - 1);
        }
    }
}

/// <summary>
/// Both encoder and decoder open GZipStream with leaveOpen set, so disposing them ends the gzip
/// data but leaves the caller's stream usable.
/// </summary>
class GzipCodec : IFileParser, IPayloadReader
{
    public StorageFormat.CompressionFormat Schema { get { return StorageFormat.CompressionFormat.GZip; } }

    public ICompressionEncoder Parse(Stream s)
    {
        return new GzipEncoder(s);
    }

    public IByteReader ReadPayload(Stream s)
    {
        return new GzipDecoder(s);
    }

    /// <summary>
    /// ReadBlock compresses the given bytes into the target; the gzip trailer is only written when
    /// Dispose runs, so the output is incomplete until then.
    /// </summary>
    class GzipEncoder : ICompressionEncoder, IBlockStream, IDisposable
    {
        GZipStream Inner;

        public GzipEncoder(Stream s)
        {
            Inner = new GZipStream(s, CompressionMode.Compress, true);
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        public void ReadBlock(byte[] bytes, int start, int length)
        {
            Inner.Write(bytes, start, length);
        }
    }

    class GzipDecoder : IByteReader, IDisposable
    {
        GZipStream GZipped;
        public GzipDecoder(Stream s)
        {
            GZipped = new GZipStream(s, CompressionMode.Decompress, true);
        }
        public void Dispose()
        {
            GZipped.Dispose();
        }

        /// <summary>
        /// Per the Stream contract this may return fewer bytes than requested, and zero marks the
        /// end of the decompressed data.
        /// </summary>
        public int Read(byte[] bytes, int pos, int size)
        {
            return GZipped.Read(bytes, pos, size);
        }
    }
}

/// <summary>
/// Both directions run the executable at Path with a worker thread, so one pipe is serviced while
/// the caller uses the other. Worker exceptions are stored and rethrown, wrapped in
/// TargetInvocationException, on the caller's next call.
/// </summary>
class XzCodec : IFileParser, IPayloadReader
{
    class XzProcess
    {
        protected readonly Process process;

        /// <summary>
        /// Standard error is read asynchronously and handed line by line to OnErrorLine, which
        /// keeps that pipe drained; the base implementation ignores the lines.
        /// </summary>
        public XzProcess(string path, string args)
        {
            process = Process.Start(new ProcessStartInfo { FileName = path, Arguments = args, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false });
            process.ErrorDataReceived += new DataReceivedEventHandler(Process_ErrorDataReceived);
            process.BeginErrorReadLine();
        }
        void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                OnErrorLine(e.Data);
        }

        protected virtual void OnErrorLine(string s)
        {
        }

        protected int ReadOutput(byte[] bytes, int pos, int size)
        {
            return process.StandardOutput.BaseStream.Read(bytes, pos, size);
        }
    }

    /// <summary>
    /// With -d the worker pushes the whole source into stdin and then closes it so xz sees end of
    /// input, while Read pulls decompressed bytes from stdout.
    /// </summary>
    class XzDecoder : XzProcess, IByteReader, IDisposable
    {
        Stream Unmangled;
        Thread ProcessingThread;
        Exception ExceptionInThread;

        public XzDecoder(XzCodec k, Stream unmangled)
            : base(k.Path, "-d")
        {
            Unmangled = unmangled;
            ProcessingThread = new Thread(ProcessInputWorker);
            ProcessingThread.Start();
        }

        private void ProcessInputWorker()
        {
            try
            {
                // Copies up to Unmangled.Length bytes, so the source must report its length.
                StreamCopier.Copy(Unmangled, process.StandardInput.BaseStream, null, Unmangled.Length);
            }
            catch (Exception ex)
            {
                ExceptionInThread = ex;
            }
            finally
            {
                try
                {
                    // Stdin is closed even after a copy failure so that xz reaches end of input. A
                    // close error is kept only if no earlier error was recorded.
                    process.StandardInput.Close();
                }
                catch (Exception ex)
                {
                    if (ExceptionInThread == null)
                        ExceptionInThread = ex;
                }
            }
        }

        /// <summary>
        /// Stdout is closed first and the feeding thread is joined; xz then gets TimeOutMs (5 s) to
        /// exit before it is killed.
        /// </summary>
        public void Dispose()
        {
            process.StandardOutput.Close();
            ProcessingThread.Join();
            if (!process.WaitForExit(TimeOutMs))
                process.Kill();
        }

        /// <summary>
        /// A short read is taken as the end of xz's output. Only then does Read wait for exit and
        /// turn a worker failure or a non-zero exit code into an exception, so errors surface at
        /// the end of the data instead of as silently truncated output.
        /// </summary>
        public int Read(byte[] bytes, int pos, int size)
        {
            if (ExceptionInThread != null)
                throw new TargetInvocationException(ExceptionInThread);
            int read = StreamExtensions.ReadFully(process.StandardOutput.BaseStream, bytes, pos, size);
            if (read < size)
            {
                process.WaitForExit();
                if (ExceptionInThread != null)
                    throw new TargetInvocationException(ExceptionInThread);
                if (process.ExitCode != 0)
                    throw new Exception("xz executable exited with an error");
            }
            return read;
        }
    }
    /// <summary>
    /// The flags -z -9 -T0 -e compress at the highest preset in extreme mode with xz choosing the
    /// thread count. The worker copies stdout into TargetStream while ReadBlock feeds stdin.
    /// </summary>
    class XzEncoder : XzProcess, ICompressionEncoder, IBlockStream, IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr hProcess, out long lpCreationTime, out long lpExitTime, out long lpKernelTime, out long lpUserTime);
        Stream TargetStream;
        Thread ProcessingThread;
        Exception ExceptionInThread;

        public XzEncoder(XzCodec k, Stream targetStream)
            : base(k.Path, "-z -9 -T0 -e")
        {
            TargetStream = targetStream;
            ProcessingThread = new Thread(ProcessOutputWorker);
            ProcessingThread.Start();
        }

        private void ProcessOutputWorker()
        {
            try
            {
                // Runs until xz closes stdout; the long.MaxValue limit is no real cap.
                StreamCopier.Copy(process.StandardOutput.BaseStream, TargetStream, null, long.MaxValue);
            }
            catch (Exception ex)
            {
                ExceptionInThread = ex;
            }
        }

        /// <summary>
        /// Closing stdin ends xz's input. Then, each time a TimeOutMs wait expires, xz's kernel
        /// plus user CPU time is compared with wall time, both in 100 ns FILETIME units. From the
        /// second sample on, a load under 0.25 kills it: over a 5 s wait (50,000,000 ticks) xz must
        /// use at least 12,500,000 CPU ticks, or 1.25 s. A kill or a non-zero exit code throws
        /// after the worker is joined.
        /// </summary>
        public void Dispose()
        {
            process.StandardInput.Close();
            bool terminated = false;
            long lastTotalTime = 0;
            long lastRealTime = 0;

            while (!process.WaitForExit(TimeOutMs))
            {
                long kt, ut, et, neverused;

                // GetProcessTimes fills creation, exit, kernel and user time in that order; only
                // kernel and user time are used.
                GetProcessTimes(process.Handle, out neverused, out et, out kt, out ut);

                long totalTime = kt + ut;
                DateTime now = DateTime.Now;
                long nowTicks = now.ToFileTime();

                if (lastTotalTime > 0)
                {
                    long timeDelta = nowTicks - lastRealTime;

                    long cpuDelta = totalTime - lastTotalTime;

                    double load = (cpuDelta * 1.0) / timeDelta;

                    if (load < 0.25)
                    {
                        process.Kill();
                        terminated = true;
                    }
                }

                lastTotalTime = totalTime;
                lastRealTime = nowTicks;
            }
            ProcessingThread.Join();
            if (ExceptionInThread != null)
                throw new TargetInvocationException(ExceptionInThread);
            if (terminated || process.ExitCode != 0)
                throw new Exception("xz executable exited with an error");
        }

        /// <summary>
        /// Fails fast if the output thread has already failed; otherwise the bytes go to xz's
        /// stdin.
        /// </summary>
        public void ReadBlock(byte[] bytes, int pos, int size)
        {
            if (ExceptionInThread != null)
                throw new TargetInvocationException(ExceptionInThread);
            process.StandardInput.BaseStream.Write(bytes, pos, size);
        }
    }

    readonly string Path;
    const int TimeOutMs = 5000;

    /// <summary>
    /// Only checks that the executable exists; a new process is started for each encoder or
    /// decoder.
    /// </summary>
    public XzCodec(string path)
    {
        Path = path;
        if (!File.Exists(path))
            throw new Exception("Missing " + path);
    }

    public StorageFormat.CompressionFormat Schema { get { return StorageFormat.CompressionFormat.Xz; } }

    public ICompressionEncoder Parse(Stream s)
    {
        return new XzEncoder(this, s);
    }

    public IByteReader ReadPayload(Stream s)
    {
        return new XzDecoder(this, s);
    }
}
