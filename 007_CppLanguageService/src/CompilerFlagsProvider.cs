/*
 * Turns a project's compiler flag sets into the lists given to the language engine.
 * Engine-supplied filters drop flags, and the surviving flags are scanned for the language
 * standard, warnings and a few switches. A second, generated list supplies defaults for whatever
 * the project didn't set. Results are cached per input flag set and per (C source, options) key.
 * GetFilters empties both caches whenever the tuning hint changes, so cached results stay tied to
 * the current filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using CppLanguageService;

class CompilerFlagsProvider
{
	readonly CppLanguageEngine m_LanguageService;

	Dictionary<CompilerFlagsForJalsaVio, CacheEntry> m_FlagsCache = new Dictionary<CompilerFlagsForJalsaVio, CacheEntry>();
	Dictionary<KeyValuePair<bool /*forCSource*/, FlagOptions>, CompilerFlagsForJalsaVio> m_TopLevelFlagsCache = new Dictionary<KeyValuePair<bool, FlagOptions>, CompilerFlagsForJalsaVio>();

	public CompilerFlagsProvider(CppLanguageEngine owner)
	{
		m_LanguageService = owner;
	}

	CFLAGSFilters m_Filters;
	public CFLAGSFilters GetFilters()
	{
		var lastFilters = m_Filters;

		CppEngine.ClangEngineTuningInfo hintFile = CppEngine.ClangEngineTuningInfo.Load();
		if (lastFilters != null && lastFilters.CacheHint == hintFile)
			return lastFilters;

		ClearCache();
		return m_Filters = m_LanguageService.GetCFLAGSFilters();
	}

	/// <summary>
	/// Filters a set together with its Prefix and Suffix sets, recursing into each. Options are
	/// merged in the order prefix, own flags, suffix, so a standard found in the suffix wins over
	/// an earlier one.
	/// </summary>
	private CacheEntry FilterFlags(CompilerFlagsForJalsaVio sense, CFLAGSFilters filters)
	{
		if (sense == null)
			return null;

		CacheEntry filteredFlags;
		if (m_FlagsCache.TryGetValue(sense, out filteredFlags))
			return filteredFlags;

		var filteredPrefix = FilterFlags(sense.Prefix, filters);
		var filteredFlagList = Filter(sense.Flags, filters);
		var filteredSuffix = FilterFlags(sense.Suffix, filters);

		FlagOptions hints = FlagOptions.Merge(filteredPrefix?.Options, filteredFlagList.Options, filteredSuffix?.Options);

		filteredFlags = new CacheEntry(hints, new CompilerFlagsForJalsaVio(filteredFlagList.Flags, filteredPrefix?.Flags, filteredSuffix?.Flags));
		m_FlagsCache[sense] = filteredFlags;
		return filteredFlags;
	}

	public CompilerFlagsForJalsaVio GetFlags(CompilerFlagsForJalsaVio sense, bool forCSource, CFLAGSFilters filters = null)
	{
		if (sense == null)
			return null;
		var f = filters ?? GetFilters();
		var expanded = FilterFlags(sense, f);
		// The default list depends only on the merged options and the language, so flag sets with
		// equal options share one list, which CollapseFlags builds on first use.
		var collapsed = m_TopLevelFlagsCache.GetOrInsert(new KeyValuePair<bool, FlagOptions>(forCSource, expanded.Options), CollapseFlags);
		return new CompilerFlagsForJalsaVio(expanded.Flags, collapsed);
	}

	private static ParsedFlags Filter(string[] flags, CFLAGSFilters filters)
	{
		if (flags == null)
			return default(ParsedFlags);

		List<string> result = new List<string>();
		result.Capacity = flags.Length + 16;

		FlagOptions hints = new FlagOptions();
		for(int i = 0; i < flags.Length; i++)
		{
			string flag = flags[i];
			if (flag == null)
				continue;

			// -std= is not passed through. Only its value is remembered, and ToCompilerFlags emits
			// the final -std. The values c++14 and gnu++14 are rewritten to the c++1y spellings.
			if(flag.StartsWith("-std="))
			{
				string std = flag.Substring(5);
				if (std == "c++14")
					std = "c++1y";
				else if (std == "gnu++14")
					std = "gnu++1y";
				hints.Standard = std;
				continue;
			}
			else if (flag == "-nostdinc")
				hints.NoStdInc = true;
			else if(flag.StartsWith("-ferror-limit="))
				hints.HasErrorLimit = true;
			else if (flag.StartsWith("-Wno-"))
				hints.Warnings += "|" + flag.Substring(5);
			else if (flag.StartsWith("-W"))
				hints.Warnings += "|" + flag.Substring(2);
			else if (flag == "-Wno-deprecated-register" || flag == "-Wdeprecated-register")
				hints.HasDeprecatedRegisterFlag = true;
			else if (flag == "-fno-ms-compatibility" || flag == "-fms-compatibility")
				hints.MsCompatibility = true;

			// If Regex.Unescape throws, the -D flag is kept as written.
			if (flag.StartsWith("-D") && flag.Contains("\\"))
			{
				try
				{
					flag = Regex.Unescape(flag);
				}
				catch
				{
				}
			}

			bool takeNextArg;
			// When takeNextArg is set, the flag's value is the following argument, which is copied
			// along with it. Paths starting with // are given backslashes. For -I and -isystem,
			// the following entry is rewritten in place in the caller's array.
			if (!filters.ShouldSkipFlag(flag, out takeNextArg))
			{
				//Make them absolute back, by convention it fixes a lot of not working things
				if (flag.StartsWith("-I//"))
					flag = flag.Replace('/', '\\');
				else if ((flag == "-isystem" || flag == "-I") && takeNextArg && i < flags.Length - 1 && flags[i + 1].StartsWith("//"))//Also to microsoft extensions
					flags[i + 1] = flags[i + 1].Replace('/', '\\');

				result.Add(flag);
				if (takeNextArg && ++i < flags.Length)
					result.Add(flags[i]);
			}
		}

		return new ParsedFlags() { Options = hints, Flags = result };
	}

	private struct FlagOptions
	{
		public bool NoStdInc, HasErrorLimit, HasDeprecatedRegisterFlag, MsCompatibility;
		public string Standard, Warnings;
		/// <summary>
		/// Booleans are OR'ed, the last non-null Standard wins and Warnings strings are joined with
		/// '|'. Null entries, such as a missing prefix or suffix, are skipped.
		/// </summary>
		public static FlagOptions Merge(params FlagOptions?[] items)
		{
			FlagOptions ret = new FlagOptions();
			foreach(var oi in items)
			{
				if (oi == null) continue;
				var i = oi.Value;
				if (i.NoStdInc) ret.NoStdInc = true;
				if (i.HasErrorLimit) ret.HasErrorLimit = true;
				if (i.HasDeprecatedRegisterFlag) ret.HasDeprecatedRegisterFlag = true;
				if (i.MsCompatibility) ret.MsCompatibility = true;
				if (i.Standard != null) ret.Standard = i.Standard;
				if (i.Warnings != null)
				{
					if (ret.Warnings == null)
						ret.Warnings = i.Warnings;
					else
						ret.Warnings += "|" + i.Warnings;
				}
			}

			return ret;
		}
		/// <summary>
		/// Each default is added only when the project's own list lacks that setting, so nothing
		/// the project set is repeated.
		/// </summary>
		public CompilerFlagsForJalsaVio ToCompilerFlags(bool forCSource, CppLanguageServiceSettings s)
		{
			List<string> lst = new List<string>();

			if (!NoStdInc)
				lst.Add("-nostdinc");

			if (!HasErrorLimit)
				lst.Add("-ferror-limit=" + s.ErrorReporting.MaxErrorCount);

			if (!MsCompatibility)
				lst.Add("-fno-ms-compatibility");

			if (!HasDeprecatedRegisterFlag)
				lst.Add("-Wno-deprecated-register");

			string dstd = forCSource ? s.ErrorReporting.DefaultCStandard : s.ErrorReporting.DefaultCXXStandard;
			// Example: a project standard of c++1y with a default of c++17 gives -std=c++1y, or
			// -std=c++17 when ForceCPPStandard is set. With no project standard, the default is
			// used.
			if (!string.IsNullOrEmpty(dstd) || Standard != null)
			{
				// The project's standard is kept unless the Force setting for this language
				// applies; with neither a project nor a default standard there is no -std at all.
				string std = Standard;
				if (std == null)
					std = dstd;
				else if(!string.IsNullOrEmpty(dstd) && (forCSource ? s.ErrorReporting.ForceCStandard : s.ErrorReporting.ForceCPPStandard))
					std = dstd;

				lst.Add("-std=" + std);
			}

			// IgnoredWarningGroups is ';'-separated. Each group becomes -Wno-group unless the
			// project already named that warning in a -W or -Wno- flag, and empty entries are
			// skipped.
			string[] ignoredGroups = s.ErrorReporting.IgnoredWarningGroups == null ? new string[0] : s.ErrorReporting.IgnoredWarningGroups.Split(';');
			var skipHints = Warnings?.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)?.ToHashSet();
			foreach (string w in ignoredGroups)
			{
				if (skipHints?.Contains(w) == true)
					continue;
				if(!string.IsNullOrEmpty(w))
					lst.Add("-Wno-" + w);
			}

			return new CompilerFlagsForJalsaVio(lst);
		}
	}

	private class CacheEntry
	{
		public readonly CompilerFlagsForJalsaVio Flags;
		public readonly FlagOptions Options;
		public CacheEntry(FlagOptions options, CompilerFlagsForJalsaVio flags)
		{
			Options = options;
			Flags = flags;
		}
	}

	private struct ParsedFlags
	{
		public FlagOptions Options;
		public List<string> Flags;
	}

	public void ClearCache()
	{
		m_FlagsCache.Clear();
		m_TopLevelFlagsCache.Clear();
	}

	/// <summary>
	/// Settings are read only when a cache entry is created, so later settings changes show only
	/// after ClearCache.
	/// </summary>
	private CompilerFlagsForJalsaVio CollapseFlags(KeyValuePair<bool /*forCSource*/, FlagOptions> hints)
	{
		return hints.Value.ToCompilerFlags(hints.Key, m_LanguageService.Settings);
	}
}
