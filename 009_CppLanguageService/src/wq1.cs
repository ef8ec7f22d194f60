using System;
using CppLanguageService;

/// <summary>
/// The options the language service sets on each code database (DirectoryMatcher.e): how
/// precompiled preambles are kept, how the global cache indexes, which relations are left out
/// (f) and the on/off switches of DatabaseSwitches.
/// </summary>
[Serializable]
public struct wq1
{
	/// <summary>Precompiled header and preamble options.</summary>
	[Serializable]
	public struct PrecompiledHeaderOptions
	{
		/// <summary>The most precompiled headers kept for one file.</summary>
		public int a;
		/// <summary>How long (in seconds) a parse must take before its preamble is precompiled.</summary>
		public int c;
		/// <summary>How long a precompiled preamble is kept.</summary>
		public PreambleLifetime d;
		/// <summary>How many files must include a header before it is precompiled.</summary>
		public int e;
	}

	/// <summary>Options of the global cache (the index of the whole project).</summary>
	[Serializable]
	public struct GlobalCacheOptions
	{
		/// <summary>The least coverage (percent) the first chunk must reach.</summary>
		public int a;
		/// <summary>The most parse threads.</summary>
		public int b;
		/// <summary>Sources are parsed on several threads.</summary>
		public bool c;
		/// <summary>The memory limit (MB) of the multithreaded parser.</summary>
		public int e;
		/// <summary>The least fraction (percent) of valid files per chunk.</summary>
		public int f;
		/// <summary>The soft memory limit (MB) of the definition linker.</summary>
		public int g;
		/// <summary>The least number of files in a linked chunk.</summary>
		public int i;
	}

	public PrecompiledHeaderOptions a;
	public GlobalCacheOptions d;
	/// <summary>The relations the index leaves out (the fl... flags of RelationKind).</summary>
	public RelationKind f;
	/// <summary>The switches turned on.</summary>
	public DatabaseSwitches Switches;

	/// <summary>The defaults, before the settings are applied.</summary>
	public static wq1 b => new wq1
	{
		a = new PrecompiledHeaderOptions { d = PreambleLifetime.UntilReparse },
		d = new GlobalCacheOptions
		{
			a = IndexingDefaults.MinCoverageForFirstChunk,
			b = IndexingDefaults.MaxParseThreads,
			c = IndexingDefaults.EnableMultithreadedParsing,
			e = IndexingDefaults.MultiThreadParserMemoryLimit,
			f = IndexingDefaults.MinValidFileFractionPerChunk,
			g = IndexingDefaults.DefinitionLinkerMemorySoftLimitMB,
			i = IndexingDefaults.MinFilesInLinkedChunk,
		},
	};

	/// <summary>Turns a switch on or off.</summary>
	public void c(DatabaseSwitches flag, bool on)
	{
		if (on)
			Switches |= flag;
		else
			Switches &= ~flag;
	}

	/// <summary>True when the switch is on.</summary>
	public bool IsSet(DatabaseSwitches flag)
	{
		return (Switches & flag) != 0;
	}
}
