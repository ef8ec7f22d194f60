/*
 * Turns sets of compiler flags into the flags passed to the engine, applying the current filters
 * and adding default flags. GetFilteredFlags parses each source chunk once, and the result is
 * cached with the filtered flags and the options the chunk sets, such as the standard, language,
 * error limit and suppressed warnings. FilterFlags merges those options across all chunks and
 * appends a glue chunk built by ToChunk. The glue chunk holds the defaults the sources don't
 * already give, and it is cached per C/C++ mode and merged options. Both caches depend on the
 * filters, so GetCurrentFilters clears them when the engine tuning info no longer matches the
 * cached filters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppLanguageService;
using Dravidor;
using MeldeTia.Tools;
using GalleRio.CppEngine;

class CompilerFlagsCache
{
    Dictionary<CompilerFlagChunkForJalsaVio, CachedFlagsEntry> _flagCache = new Dictionary<CompilerFlagChunkForJalsaVio, CachedFlagsEntry>();

    /// <summary>
    /// Options found in a set of flags. The struct is used inside a dictionary key, so equality is
    /// decided by the values of all its fields.
    /// </summary>
    struct ParsedFlagOptions
    {
        //Language-level flags
        public bool NoStdInc;
        public bool HasErrorLimit;
        public bool NoMsCompatibility;
        public bool SkipDeprecatedRegister;
        public string StandardOverride;
        public string LanguageOverride;

        //Warning flags
        public string SuppressedWarnings;

        /// <summary>
        /// Booleans are OR-ed together, a non-null standard or language from the incoming chunk
        /// replaces the current one, and suppressed warnings are joined with '|'.
        /// </summary>
        public void MergeFrom(ParsedFlagOptions chunk)
        {
            if (chunk.NoStdInc)
                NoStdInc = true;
            if (chunk.HasErrorLimit)
                HasErrorLimit = true;
            if (chunk.NoMsCompatibility)
                NoMsCompatibility = true;
            if (chunk.SkipDeprecatedRegister)
                SkipDeprecatedRegister = true;

            if (chunk.StandardOverride != null)
                StandardOverride = chunk.StandardOverride;

            if (chunk.LanguageOverride != null)
                LanguageOverride = chunk.LanguageOverride;

            if (chunk.SuppressedWarnings != null)
            {
                if (SuppressedWarnings == null)
                    SuppressedWarnings = chunk.SuppressedWarnings;
                else
                    SuppressedWarnings = SuppressedWarnings + '|' + chunk.SuppressedWarnings;
            }
        }

        /// <summary>
        /// Adds each default flag only when no source chunk set the matching option: -nostdinc, an
        /// -ferror-limit taken from the settings, -fno-ms-compatibility and
        /// -Wno-deprecated-register.
        /// </summary>
        public CompilerFlagChunkForJalsaVio ToChunk(bool isC, CppLanguageServiceSettings settings)
        {
            var flags = new List<string>();
            if (!NoStdInc)
                flags.Add("-nostdinc");
            if (!HasErrorLimit)
                flags.Add("-ferror-limit=" + settings.ErrorReporting.MaxErrorCount);
            if (!NoMsCompatibility)
                flags.Add("-fno-ms-compatibility");
            if (!SkipDeprecatedRegister)
                flags.Add("-Wno-deprecated-register");
            if (!string.IsNullOrEmpty(LanguageOverride))
            {
                flags.Add("-x");
                flags.Add(LanguageOverride);
                // An explicit -x decides whether the C or the C++ default standard applies,
                // instead of the caller's isC.
                isC = LanguageOverride == "c";
            }

            var std = isC ? settings.ErrorReporting.DefaultCStandard : settings.ErrorReporting.DefaultCXXStandard;
            if (!string.IsNullOrEmpty(std) || StandardOverride != null)
            {
                var actualStd = StandardOverride ?? std;
                // A forced standard in the settings takes priority over the source's -std. For
                // example, a source with c++11 and a default of c++17 gives -std=c++17 when
                // ForceCPPStandard is set, and -std=c++11 when it isn't.
                if (!string.IsNullOrEmpty(std) && (isC ? settings.ErrorReporting.ForceCStandard : settings.ErrorReporting.ForceCPPStandard))
                    actualStd = std;
                flags.Add("-std=" + actualStd);
            }

            // Each ignored warning group in the settings becomes -Wno-group, unless the sources
            // already named it with -W or -Wno-. For example, the groups "unused;sign-compare"
            // with a source flag -Wunused add only -Wno-sign-compare.
            var warnXML = (settings.ErrorReporting.IgnoredWarningGroups ?? "").Split(';');
            var noWarns = SuppressedWarnings?.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)?.ToHashSet();
            foreach (var w in warnXML)
                if (noWarns?.Contains(w) != true && !string.IsNullOrEmpty(w))
                    flags.Add("-Wno-" + w);

            return new CompilerFlagChunkForJalsaVio(flags);
        }
    }

    struct ParseResult
    {
        public List<string> Flags;
        public ParsedFlagOptions Options;
    }

    /// <summary>
    /// The cache key is the source chunk alone, without the filters, so a change of filters must
    /// clear the cache.
    /// </summary>
    private CachedFlagsEntry GetCachedChunk(CompilerFlagChunkForJalsaVio chunk, CFLAGSFilters filters)
    {
        if (chunk == null)
            return null;

        CachedFlagsEntry entry;
        if (_flagCache.TryGetValue(chunk, out entry))
            return entry;

        var parsed = GetFilteredFlags(chunk.Flags, filters);
        entry = new CachedFlagsEntry(parsed.Options, new CompilerFlagChunkForJalsaVio(parsed.Flags));
        _flagCache[chunk] = entry;
        return entry;
    }

    public CompilerFlagChunkForJalsaVio FilterChunk(CompilerFlagChunkForJalsaVio src, bool isC, CFLAGSFilters filters = null)
    {
        return FilterFlags(src?.ToFlagCollection(), isC, filters)?.MergeToSingleSet();
    }
    public CompilerFlagsForJalsaVio FilterFlags(CompilerFlagsForJalsaVio src, bool isC, CFLAGSFilters filters = null)
    {
        if (src == null)
            return null;

        // When no filters are passed, fetching the current ones may clear both caches before they
        // are used below.
        filters = filters ?? GetCurrentFilters();
            
        // Options are gathered over all chunks in order, so later chunks override earlier ones in
        // the way MergeFrom describes.
        var cacheKey = new ParsedFlagOptions();

        List<CompilerFlagChunkForJalsaVio> result = new List<CompilerFlagChunkForJalsaVio>();
        foreach (var chunk in src.Sets ?? new CompilerFlagChunkForJalsaVio[0])
        {
            var finalFlags = GetCachedChunk(chunk, filters);
            cacheKey.MergeFrom(finalFlags.Options);
            result.Add(finalFlags.Chunk);
        }

        var glueChunk = _glueChunkCache.GetOrInsert(new KeyValuePair<bool, ParsedFlagOptions>(isC, cacheKey), MakeGlueChunk);
        // An empty glue chunk is left out, so the result then holds only the filtered source
        // chunks.
        if(!glueChunk.IsEmpty)
            result.Add(glueChunk);

        return new CompilerFlagsForJalsaVio(result.ToArray());
    }

    /// <summary>
    /// The flags that ToChunk emits again from the options, -std and also -x with its argument, are
    /// removed from the output here. The other recognized flags are recorded and still passed on
    /// through the filters.
    /// </summary>
    private static ParseResult GetFilteredFlags(string[] src, CFLAGSFilters filters)
    {
        if (src == null)
            return new ParseResult();

        var flags = new List<string>();
        flags.Capacity = src.Length + 16;
        // Suppressed warnings are collected as names joined by '|'. The leading '|' left when the
        // field starts out null becomes an empty entry, which the split in ToChunk drops.
        var cacheKey = new ParsedFlagOptions();
        for (int i = 0; i < src.Length; i++)
        {
            var flag = src[i];
            if (flag == null)
                continue;
            if (flag.StartsWith("-std="))
            {
                var toVerify = flag.Substring(5);
                // Replaces an old standard suffix with a new one: with OldStandardYear "0x" and
                // NewStandardYear "11", -std=c++0x becomes the override c++11.
                if (filters.LanguageStandardSubstitution.OldStandardYear != null && toVerify.EndsWith(filters.LanguageStandardSubstitution.OldStandardYear))
                    toVerify = toVerify.Substring(0, toVerify.Length - filters.LanguageStandardSubstitution.OldStandardYear.Length) + filters.LanguageStandardSubstitution.NewStandardYear;

                cacheKey.StandardOverride = toVerify;
                continue;
            }
            else if (flag == "-nostdinc")
                cacheKey.NoStdInc = true;
            else if (flag.StartsWith("-ferror-limit="))
                cacheKey.HasErrorLimit = true;
            else if (flag.StartsWith("-Wno-"))
                cacheKey.SuppressedWarnings += '|' + flag.Substring(5);
            else if (flag.StartsWith("-W"))
                cacheKey.SuppressedWarnings += '|' + flag.Substring(2);
            else if (flag == "-Wno-deprecated-register" || flag == "-Wdeprecated-register")
                cacheKey.SkipDeprecatedRegister = true;
            else if (flag == "-fno-ms-compatibility" || flag == "-fms-compatibility")
                cacheKey.NoMsCompatibility = true;
            else if (flag == "-x" && i < src.Length - 1)
            {
                cacheKey.LanguageOverride = src[i + 1];
                i++;
                continue;
            }

            // Backslash escapes in -D defines are unescaped; if unescaping throws, the flag is
            // kept as written.
            if (flag.StartsWith("-D") && flag.Contains("\\"))
            {
                try
                {
                    flag = System.Text.RegularExpressions.Regex.Unescape(flag);
                }
                catch
                {
                }
            }

            // isSkipCandidate marks a flag that takes a separate argument, which must be kept or
            // dropped together with that flag.
            bool isSkipCandidate = false;
            if (filters.ShouldSkipFlag(flag, out isSkipCandidate))
                continue;

            // Paths written with a leading "//" get the platform's separators, whether the path is
            // inside -I or is the argument after -isystem or -I.
            if (flag.StartsWith("-I//"))
                flag = flag.Replace('/', Path.DirectorySeparatorChar);
            else if(isSkipCandidate && ((flag == "-isystem" || flag == "-I") && 
                i < src.Length -1 && src[i+1].StartsWith("//")))
            {
                src[i + 1] = src[i + 1].Replace('/', Path.DirectorySeparatorChar);
            }
            
            flags.Add(flag);
            // Copies the argument of a kept two-part flag and steps past it, so it isn't parsed as
            // a flag itself.
            if (isSkipCandidate && (++i < src.Length))
                flags.Add(src[i]);

        }
        return new ParseResult() {Options = cacheKey, Flags = flags};

    }

    public void ClearCache()
    {
        _flagCache.Clear();
        _glueChunkCache.Clear();
    }

    class CachedFlagsEntry
    {
        public readonly ParsedFlagOptions Options;
        public readonly CompilerFlagChunkForJalsaVio Chunk;

        public CachedFlagsEntry(ParsedFlagOptions options, CompilerFlagChunkForJalsaVio chunk)
        {
            Options = options;
            Chunk = chunk;
        }
    }


    Dictionary<KeyValuePair<bool, ParsedFlagOptions>, CompilerFlagChunkForJalsaVio> _glueChunkCache = new Dictionary<KeyValuePair<bool, ParsedFlagOptions>, CompilerFlagChunkForJalsaVio>();
    private CFLAGSFilters _cachedFilters;
    private CppLanguageServiceObject cppLanguageService;

    CompilerFlagChunkForJalsaVio MakeGlueChunk(KeyValuePair<bool, ParsedFlagOptions> k) => k.Value.ToChunk(k.Key, cppLanguageService.Settings);

    /// <summary>
    /// Loads the engine tuning info again on every call. Cached filters are reused only while their
    /// CacheHint equals it; otherwise both caches are cleared and new filters are fetched.
    /// </summary>
    public CFLAGSFilters GetCurrentFilters()
    {
        var filters = _cachedFilters;
        var tuningInfo = CppEngine.ClangEngineTuningInfo.Load(ServiceHost.GetUserDataFolder());
        if ((filters != null) && filters.CacheHint == tuningInfo)
            return filters;
        ClearCache();
        return (_cachedFilters = cppLanguageService.GetCFLAGSFilters());
    }
    public CompilerFlagsCache(CppLanguageServiceObject lsService)
    {
        cppLanguageService = lsService;
    }
}
