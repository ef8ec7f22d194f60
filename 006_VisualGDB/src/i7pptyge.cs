/*
 * TextSpan gives a bounds-checked substring of its Source. NativeResultReader wraps a COM project
 * engine and copies its results for one file into a ResultData snapshot. ReadAll runs each fetch
 * (blobs, tokens, ranges, raw data, summary, dependencies, diagnostics, text) in its own try with
 * an empty catch. A failing or skipped fetch therefore leaves only its own field null. Dispose
 * releases the COM object at most once, and the finalizer calls Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VisualGDB.Backend {
public struct TextSpan {
    public int Index;

    public int Start;

    public int Length;

    public string Source;

    public string Text {
        get {
            // Returns null when Source is null, when Length is negative, when Start falls outside
            // [0, Source.Length), or when the span runs past the end. With Source "abc", Start 1
            // and Length 2 give "bc", while Start 3 and Length 0 give null.
            if ((((this.Source == null) 
                        || (this.Start < 0))
                        || ((this.Start < this.Source.Length) == false))
                        || ((this.Start + this.Length) > this.Source.Length)
                        || (this.Length < 0)) {
                return null;
            }
            return this.Source.Substring(this.Start, this.Length);
        }
    }
}
}

public class NativeResultReader : MarhalByRefByRemotingProxy, IDisposable {
    private INativeProjectEngine engine;

    private AccessFlags flags;

    private string fileName;

    /// <summary>
    /// Read only by Validate.
    /// </summary>
    private readonly SourceIndex index;

    /// <summary>
    /// Captured once from the Sync bit of the engine's access flags; it stays false when engine is
    /// null.
    /// </summary>
    private readonly bool isTracked;

    public NativeResultReader(SourceIndex index, INativeProjectEngine engine, AccessFlags flags, string fileName) {
        this.engine = engine;
        this.flags = flags;
        this.fileName = fileName;
        this.index = index;
        if (engine != null) {
            this.isTracked = (engine.GetAccessFlags() & AccessFlags.Sync) != 0;
        }
    }

    /// <summary>
    /// Turns false after Dispose, because Dispose clears engine.
    /// </summary>
    public bool IsValid {
        get { return this.engine != null; }
    }

    internal INativeProjectEngine NativeObject {
        get { return this.engine; }
    }

    public bool IsTracked {
        get { return this.isTracked; }
    }

    public ResultData ReadAll() {
        ResultData result = default(ResultData);
        try {
            // The engine handle is used only if it also implements IComBlobEnumerator; otherwise
            // guard is null and Blobs stays null.
            using (var guard = SourceIndex.Guard<IComBlobEnumerator>(this.engine.Handle as IComBlobEnumerator)) {
                if (guard != null) {
                    int count = guard.Target.GetCount();
                    var blobs = new SourceIndex.CachedBlob[count];
                    for (int i = 0; i < count; i++) {
                        blobs[i].Key = guard.Target.GetItem(i);
                        // Each Key is always recorded, but bytes are copied from native memory
                        // only for a nonzero address and a positive size. Otherwise Data stays
                        // null.
                        if (blobs[i].Key.Address != 0 && blobs[i].Key.Size > 0) {
                            byte[] data = new byte[blobs[i].Key.Size];
                            Marshal.Copy((IntPtr)(long)blobs[i].Key.Address, data, 0, data.Length);
                            blobs[i].Data = data;
                        }
                    }
                    result.Blobs = blobs;
                }
            }
        } catch {
        }

        try {
            // Asks for every item in the file, from index 0 with a count of int.MaxValue.
            using (var guard = SourceIndex.Guard<IComMemoryReader>(this.engine.GetItems(this.fileName, 0, int.MaxValue))) {
                if (guard != null) {
                    SourceToken[] items = new SourceToken[guard.Target.Size];
                    guard.Target.ReadMemory(items, items.Length);
                    result.Items = items;
                }
            }
        } catch {
        }

        try {
            using (var guard = SourceIndex.Guard<IComRangeReader>(this.engine.GetRanges(this.fileName))) {
                if (guard != null) {
                    IntRange[] ranges = new IntRange[guard.Target.Size];
                    guard.Target.ReadRanges(ranges, ranges.Length);
                    result.Ranges = ranges;
                }
            }
        } catch {
        }

        // Raw data is requested only when the reader was constructed with nonzero flags.
        if (this.flags != 0) {
            try {
                using (var guard = SourceIndex.Guard<INativeBufferReader>(this.engine.GetRawData(this.fileName, this.flags, true))) {
                    if (guard != null) {
                        byte[] buffer = new byte[guard.Target.BufferCount];
                        int length = guard.Target.ReadBuffer(buffer, buffer.Length);
                        // The buffer is sized by BufferCount and then trimmed to the number of
                        // bytes actually read.
                        if (length != buffer.Length) {
                            Array.Resize(ref buffer, length);
                        }
                        result.RawData = buffer;
                    }
                }
            } catch {
            }
        }

        try {
            using (var guard = SourceIndex.Guard<INativeBufferReader>(this.engine.GetSummary())) {
                // Unlike the steps above, guard is not checked for null here. Any exception is
                // swallowed and Summary stays null.
                result.Summary = SourceIndex.ReadAllBytes(guard.Target);
            }
        } catch {
        }

        try {
            using (var guard = SourceIndex.Guard<INativeBufferReader>(this.engine.GetDependencies())) {
                result.Dependencies = SourceIndex.ReadAllBytes(guard.Target);
            }
        } catch {
        }

        try {
            using (var guard = SourceIndex.Guard<INativeBufferReader>(this.engine.GetDiagnostics())) {
                result.Diagnostics = SourceIndex.ReadAllBytes(guard.Target);
            }
        } catch {
        }

        try {
            // Lines is null when GetText returns null; otherwise it holds the text split on '\n'.
            result.Lines = this.engine.GetText('\n')?.Split(new char[] { '\n' });
        } catch {
        }

        return result;
    }

    public bool HasChanges() {
        return this.engine.HasChanges();
    }

    public string GetText(char separator = '\n') {
        return this.engine.GetText(separator);
    }

    public override void Dispose() {
        base.Dispose();
        // Interlocked.Exchange hands the engine to one caller only, so ReleaseComObject runs once
        // even when Dispose and the finalizer both run. base.Dispose still runs on every call.
        INativeProjectEngine engine = Interlocked.Exchange(ref this.engine, null);
        if (engine != null) {
            Marshal.ReleaseComObject(engine);
        }
    }

    ~NativeResultReader() {
        Dispose();
    }

    public bool Validate() {
        return this.index.IsValidFor(this.engine);
    }

    public SourceIndex.EntryCollection ReadSnippet(SourceFile file, string filter, bool useFilter, int connectionKind) {
        // file is this method's own copy, so changes the native side makes through ref do not
        // reach the caller. The filter is passed only when useFilter is true, and connectionKind
        // is cast to ConnectionKind without a range check.
        INativeBufferReader reader = this.engine.GetSnippet(ref file, (ConnectionKind)connectionKind, useFilter ? filter : null);
        try {
            byte[] buffer = new byte[reader.BufferCount];
            int length = reader.ReadBuffer(buffer, buffer.Length);
            // The whole buffer is handed over along with the count actually read; it is not
            // trimmed here.
            return new SourceIndex.EntryCollection(buffer, length);
        } finally {
            // Runs even if reading throws, so the reader's COM reference is released either way.
            Marshal.ReleaseComObject(reader);
        }
    }

    public SourceIndex.SourceLocation GetRange(string file, int line, string text) {
        SourceIndex.SourceLocation location = default(SourceIndex.SourceLocation);
        // FileName and Line are filled directly by the native call; all other fields stay at their
        // defaults.
        this.engine.GetRange(file, line, text, out location.FileName, out location.Line);
        return location;
    }

    public byte[] ReadRawBuffer() {
        // Reads the same summary as ReadAll, but returns null when there is no reader and lets
        // exceptions propagate.
        using (var guard = SourceIndex.Guard<INativeBufferReader>(this.engine.GetSummary())) {
            if (guard == null) {
                return null;
            }
            byte[] buffer = new byte[guard.Target.BufferCount];
            int length = guard.Target.ReadBuffer(buffer, buffer.Length);
            if (length != buffer.Length) {
                Array.Resize(ref buffer, length);
            }
            return buffer;
        }
    }

    public static FileListResult Deserialize(byte[] data) {
        if (data == null) {
            // Null input gives null. Otherwise the whole array is deserialized from offset 0 with
            // no serializer options.
            return null;
        }
        return RawBlockReader.Deserialize<FileListResult>(data, 0, ObjectSerializer.SerializerOptions.None);
    }

    public class FileListResult {
        public SourceIndex.SourceLocation[] Entries;
    }

    [Serializable]
    public struct ResultData {
        public SourceIndex.CachedBlob[] Blobs;

        public SourceToken[] Items;

        public IntRange[] Ranges;

        public byte[] RawData;

        public byte[] Summary;

        public byte[] Dependencies;

        public byte[] Diagnostics;

        public string[] Lines;
    }
}
