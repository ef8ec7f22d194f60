using System;
using System.Collections.Generic;
using System.Linq;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Picks the compiler flags that matter to IntelliSense; all other flags of a build command are
	/// skipped.
	/// </summary>
	public class CFLAGSFilters
	{
		/// <summary>
		/// Replaces an outdated language standard year, e.g. "1z" by "17" in "-std=gnu++1z".
		/// </summary>
		public struct LanguageStandardSubstitutionRule
		{
			public string OldStandardYear;
			public string NewStandardYear;
		}

		readonly HashSet<string> _RelevantFlags, _RelevantFlagsWithArg;
		readonly string[] _RelevantPrefixes;

		public readonly LanguageStandardSubstitutionRule LanguageStandardSubstitution;
		/// <summary>
		/// The tuning data these filters were built from; callers compare it by reference to tell
		/// when the filters must be rebuilt.
		/// </summary>
		public readonly object CacheHint;

		public CFLAGSFilters(string[] relevantFlags, string[] relevantFlagsWithArg, string[] relevantPrefixes, object cacheHint)
			: this(relevantFlags, relevantFlagsWithArg, relevantPrefixes, default(LanguageStandardSubstitutionRule), cacheHint)
		{
		}

		public CFLAGSFilters(string[] relevantFlags, string[] relevantFlagsWithArg, string[] relevantPrefixes, LanguageStandardSubstitutionRule languageStandardSubstitution, object cacheHint)
		{
			_RelevantFlags = new HashSet<string>(relevantFlags ?? new string[0]);
			_RelevantFlagsWithArg = new HashSet<string>(relevantFlagsWithArg ?? new string[0]);
			_RelevantPrefixes = (relevantPrefixes ?? new string[0]).Where(p => p != null).ToArray();
			LanguageStandardSubstitution = languageStandardSubstitution;
			CacheHint = cacheHint;
		}

		/// <summary>
		/// False for a flag that is listed as relevant or starts with a relevant prefix (an empty
		/// prefix keeps every flag). takesNextArg is set for a relevant flag whose value is the next
		/// argument, such as "-I dir", so the caller keeps that argument too.
		/// </summary>
		public bool ShouldSkipFlag(string flag, out bool takesNextArg)
		{
			takesNextArg = false;
			if (string.IsNullOrEmpty(flag))
				return true;
			if (_RelevantFlagsWithArg.Contains(flag))
			{
				takesNextArg = true;
				return false;
			}
			if (_RelevantFlags.Contains(flag))
				return false;
			foreach (var prefix in _RelevantPrefixes)
				if (flag.StartsWith(prefix, StringComparison.Ordinal))
					return false;
			return true;
		}
	}
}
