using System;
using CppLanguageService;

/// <summary>
/// The options the language service sets on each code database (DirectoryMatcher.e): how
/// precompiled preambles are kept, how the global cache indexes, which relations are left out
/// (ExcludedRelations) and the on/off switches of DatabaseSwitches.
/// </summary>
[Serializable]
public struct CodeDatabaseOptions
{
	/// <summary>Precompiled header and preamble options.</summary>
	[Serializable]
	public struct PrecompiledHeaderOptions
	{
		/// <summary>The most precompiled headers kept for one file.</summary>
		public int MaxPrecompiledHeadersPerFile;
		/// <summary>How long (in seconds) a parse must take before its preamble is precompiled.</summary>
		public int PreambleThresholdInSeconds;
		/// <summary>How long a precompiled preamble is kept.</summary>
		public PreambleLifetime PreambleLifetime;
		/// <summary>How many files must include a header before it is precompiled.</summary>
		public int PrecompiledHeaderRefThreshold;
	}

	/// <summary>Options of the global cache (the index of the whole project).</summary>
	[Serializable]
	public struct GlobalCacheOptions
	{
		/// <summary>The least coverage (percent) the first chunk must reach.</summary>
		public int MinCoverageForFirstChunk;
		/// <summary>The most parse threads.</summary>
		public int MaxParseThreads;
		/// <summary>Sources are parsed on several threads.</summary>
		public bool EnableMultithreadedParsing;
		/// <summary>The memory limit (MB) of the multithreaded parser.</summary>
		public int MultiThreadParserMemoryLimit;
		/// <summary>The least fraction (percent) of valid files per chunk.</summary>
		public int MinValidFileFractionPerChunk;
		/// <summary>The soft memory limit (MB) of the definition linker.</summary>
		public int DefinitionLinkerMemorySoftLimitMB;
		/// <summary>The least number of files in a linked chunk.</summary>
		public int MinFilesInLinkedChunk;
	}

	public PrecompiledHeaderOptions PrecompiledHeaders;
	public GlobalCacheOptions GlobalCache;
	/// <summary>The relations the index leaves out (the fl... flags of RelationKind).</summary>
	public RelationKind ExcludedRelations;
	/// <summary>The switches turned on.</summary>
	public DatabaseSwitches Switches;

	/// <summary>The defaults, before the settings are applied.</summary>
	public static CodeDatabaseOptions Default => new CodeDatabaseOptions
	{
		PrecompiledHeaders = new PrecompiledHeaderOptions { PreambleLifetime = PreambleLifetime.UntilReparse },
		GlobalCache = new GlobalCacheOptions
		{
			MinCoverageForFirstChunk = IndexingDefaults.MinCoverageForFirstChunk,
			MaxParseThreads = IndexingDefaults.MaxParseThreads,
			EnableMultithreadedParsing = IndexingDefaults.EnableMultithreadedParsing,
			MultiThreadParserMemoryLimit = IndexingDefaults.MultiThreadParserMemoryLimit,
			MinValidFileFractionPerChunk = IndexingDefaults.MinValidFileFractionPerChunk,
			DefinitionLinkerMemorySoftLimitMB = IndexingDefaults.DefinitionLinkerMemorySoftLimitMB,
			MinFilesInLinkedChunk = IndexingDefaults.MinFilesInLinkedChunk,
		},
	};

	/// <summary>Turns a switch on or off.</summary>
	public void SetSwitch(DatabaseSwitches flag, bool on)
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
