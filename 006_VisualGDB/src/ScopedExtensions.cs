/*
 * Extension methods write ScopedIndex and ScopedRef values as their raw 32-bit word and read them
 * back with FromRaw, so the global flag bit round-trips unchanged.
 */
using System.IO;

internal static class ScopedExtensions
    {
        public static void WriteIndex(this BinaryWriter wr, ScopedIndex v)
        {
            wr.Write(v.Raw);
        }

        public static void WriteRef(this BinaryWriter wr, ScopedRef v)
        {
            wr.Write(v.Raw);
        }

        /// <summary>
        /// The ByteSink is taken by ref, so the write advances the caller's own sink.
        /// </summary>
        public static void PutIndex(this ref ByteSink w, ScopedIndex val)
        {
            w.WriteUInt32(val.Raw);
        }

        public static void PutRef(this ref ByteSink w, ScopedRef val)
        {
            w.WriteUInt32(val.Raw);
        }

        public static ScopedIndex ReadIndex(this BinaryReader b)
        {
            return ScopedIndex.FromRaw(b.ReadUInt32());
        }

        public static ScopedRef ReadRef(this BinaryReader b)
        {
            return ScopedRef.FromRaw(b.ReadUInt32());
        }

        public static ScopedIndex ReadIndexFrom(this ref ByteCursor r)
        {
            return ScopedIndex.FromRaw(r.ReadUInt32());
        }

        public static ScopedRef ReadRefFrom(this ref ByteCursor r)
        {
            return ScopedRef.FromRaw(r.ReadUInt32());
        }
    }
