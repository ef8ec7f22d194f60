/*
 * Holds serializable value types passed to and from the native indexing engine (several string
 * fields are marshaled as BSTR), plus a class that loads and caches XML tuning settings.
 * SourceFile masks Attributes with KindMask to get a kind, and uses that kind to decide whether
 * the file is indexable, whether it matches a target location, and how to build SourceIndex
 * request and config objects. ClangEngineTuningInfo.Load reads a built-in XML file that sits next
 * to the executing assembly. If a user copy exists in the given directory, Load appends its
 * arrays. The result is cached in static fields, keyed by the last-write times of both files.
 */
using System;
using System.Runtime.InteropServices;

[Serializable]
public struct IntRange {
    public int Start;

    public int Length;

    /// <summary>
    /// End is exclusive and is computed on each access: Start 5 with Length 3 gives End 8, which
    /// ToString prints as "5 .. 8".
    /// </summary>
    public int End {
        get { return Start + Length; }
    }

    public override string ToString() {
        return string.Format("{0} .. {1}", Start, End);
    }
}

[Serializable]
public struct SourceFile {
    public SourceFileAttributes Attributes;

    [MarshalAs(UnmanagedType.BStr)]
    public string FilePath;

    [MarshalAs(UnmanagedType.BStr)]
    public string DisplayName;

    public int Index;

    public LanguageTokenType Kind;

    public string DisplayPath {
        // Computed from FilePath on every access; DisplayName plays no part in it.
        get { return ScopeName.Normalize(FilePath, ContextInfo.Default); }
    }

    public bool IsIndexable {
        // Bits outside KindMask are ignored. The file counts only when the masked kind is Regular
        // and Kind is neither Unknown nor Reference.
        get { return (((Attributes)&(SourceFileAttributes.KindMask))==SourceFileAttributes.Regular) && Kind != LanguageTokenType.Unknown && Kind != LanguageTokenType.Reference; }
    }

    /// <summary>
    /// Regular files match unless three things hold together: Kind is Reference, location has no
    /// Tag, and the location's path (formatted with false) equals DisplayName under
    /// SourceIndex.PathsEqual. Virtual files never match, and every other kind always matches.
    /// </summary>
    public bool MatchesTarget(FileLocation location) {
        string path = location.FormatPath(false);
        SourceFileAttributes kind = Attributes & SourceFileAttributes.KindMask;
        if (kind == SourceFileAttributes.Regular) {
            return Kind != LanguageTokenType.Reference || location.Tag != null || !SourceIndex.PathsEqual(path, DisplayName);
        }
        if (kind == SourceFileAttributes.Virtual) {
            return false;
        }
        return true;
    }

    public SourceIndex.FileRef ToRequest() {
        // The flag is true only when the masked kind is Aliased; the third argument is always
        // null.
        return new SourceIndex.FileRef(FilePath, (Attributes & SourceFileAttributes.KindMask) == SourceFileAttributes.Aliased, (string)null);
    }

    /// <summary>
    /// HasAlias is derived the same way as in ToRequest; kind falls back to ParseFlags.Default when
    /// the caller omits it.
    /// </summary>
    public SourceIndex.IncludeSpec ToConfig(ParseFlags kind = ParseFlags.Default) {
        return new SourceIndex.IncludeSpec {
            Path = FilePath,
            HasAlias = (Attributes & SourceFileAttributes.KindMask) == SourceFileAttributes.Aliased,
            Kind = kind
        };
    }
}

[Serializable]
public struct SourceLocation5 {
    public int StartLine;

    public int EndLine;

    public int Column;

    public int Flags;

    public bool IsHidden {
        // Bit 0 of Flags.
        get { return (Flags&1)!=0; }
    }

    public bool IsReadOnly {
        // Bit 1 of Flags; the other bits are not interpreted here.
        get { return (Flags&2)!=0; }
    }
}

[Serializable]
public struct DiagnosticEntry {
    public uint Id;

    public uint Kind;

    [MarshalAs(UnmanagedType.BStr)]
    public string Message;

    /// <summary>
    /// The VerbosityLevel is stored as its raw uint value, and message stays null when omitted.
    /// </summary>
    public DiagnosticEntry(uint id, VerbosityLevel kind, string message = null) {
        Id = id;
        Kind = (uint)kind;
        Message = message;
    }
}

[Serializable]
public struct CacheOptions {
    public int Generation;

    public int MaxItems;

    public int ExpirySeconds;

    public Capabilities2 Eviction;

    /// <summary>
    /// Generation 1, at most 10 items, expiry 86400 seconds (24 hours), eviction Flag2.
    /// </summary>
    public static readonly CacheOptions Default = new CacheOptions { Generation = 1, MaxItems = 10, ExpirySeconds = 86400, Eviction = Capabilities2.Flag2 };
}

[Serializable]
public struct IndexStatistics {
    public uint UniqueSets;

    public uint StringCount;

    public uint MemoryBytes;

    public uint UncachedSets;

    public override string ToString() {
        // The arguments are ordered so that uncached sets print beside unique sets. Memory is
        // divided by 1048576 with integer division, so anything under 1 MiB shows as 0MB.
        return string.Format("{0} unique sets ({1} uncached), {2} strings, {3}MB", UniqueSets, UncachedSets, StringCount, MemoryBytes / 1048576u);
    }
}

namespace CppEngine {
    public class ClangEngineTuningInfo {
        public KnownTarget[] KnownTargets;

        public string[] RelevantCFLAGS;

        public string[] RelevantCFLAGSWithArg;

        public string[] RelevantCFLAGPrefixes;

        public LanguageStandardSubstitutionRule LanguageStandardSubstitution;

        public class KnownTarget {
            public string ID;

            public AdditionalFlag[] AdditionalFlags;

            public string[] ExpectedMacros;
        }

        public struct AdditionalFlag {
            public string Flag;

            public string ConflictsWith;
        }

        public struct LanguageStandardSubstitutionRule {
            public string OldStandardYear;

            public string NewStandardYear;
        }

        /// <summary>
        /// Together with _ModTime1 and _ModTime2 (the write times of the built-in and user files),
        /// this forms the static cache that every Load call checks.
        /// </summary>
        private static ClangEngineTuningInfo _Instance;

        private static DateTime _ModTime1;

        private static DateTime _ModTime2;

        public CppEngine.Outlining.CommentGroupingRule[] CommentGroupingRules;

        public string[] Allocators;

        public string[] Deallocators;

        public string[] SmartPointers;

        /// <summary>
        /// Builds a new instance in which each of the eight array fields holds this object's
        /// elements followed by right's. LanguageStandardSubstitution is not set, so it keeps its
        /// default value in the result.
        /// </summary>
        public ClangEngineTuningInfo MergeWith(ClangEngineTuningInfo right) {
            return new ClangEngineTuningInfo {
                KnownTargets = CollectionUtilities.ConcatArrays(KnownTargets, right.KnownTargets),
                RelevantCFLAGS = CollectionUtilities.ConcatArrays(RelevantCFLAGS, right.RelevantCFLAGS),
                RelevantCFLAGSWithArg = CollectionUtilities.ConcatArrays(RelevantCFLAGSWithArg, right.RelevantCFLAGSWithArg),
                RelevantCFLAGPrefixes = CollectionUtilities.ConcatArrays(RelevantCFLAGPrefixes, right.RelevantCFLAGPrefixes),
                CommentGroupingRules = CollectionUtilities.ConcatArrays(CommentGroupingRules, right.CommentGroupingRules),
                Allocators = CollectionUtilities.ConcatArrays(Allocators, right.Allocators),
                Deallocators = CollectionUtilities.ConcatArrays(Deallocators, right.Deallocators),
                SmartPointers = CollectionUtilities.ConcatArrays(SmartPointers, right.SmartPointers)
            };
        }

        public static ClangEngineTuningInfo Load(string appDataDir) {
            string builtInFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "CppEngineTuningInfo.xml");
            string userFile = System.IO.Path.Combine(appDataDir, "CppEngineTuningInfo.xml");
            DateTime builtInTime = FileHelper.GetLastWriteTimeOrDefault(builtInFile);
            DateTime userTime = FileHelper.GetLastWriteTimeOrDefault(userFile);
            // The cached object is reused only when it exists and both current write times equal
            // the recorded ones. A change to either file forces a reload.
            if (builtInTime == _ModTime1 && userTime == _ModTime2 && _Instance != null) {
                return _Instance;
            }

            ClangEngineTuningInfo info = BSPEngine.XmlTools.LoadObject<ClangEngineTuningInfo>(builtInFile, new Type[0]);
            // The user file is merged only when its write time is not DateTime.MinValue, which
            // this code treats as the file being absent.
            if (userTime != DateTime.MinValue) {
                info = info.MergeWith(BSPEngine.XmlTools.LoadObject<ClangEngineTuningInfo>(userFile, new Type[0]));
            }

            // The result and both timestamps are recorded together, so the next call can compare
            // against them.
            _Instance = info;
            _ModTime1 = builtInTime;
            _ModTime2 = userTime;
            return _Instance;
        }
    }
}
