using System;

namespace CppLanguageService;

/// <summary>
/// The values the global cache settings of the C++ language service start from: when a cache
/// chunk is rebuilt or a new one is made, how much memory building them may take, and how many
/// threads parse sources for the cache.
/// </summary>
internal static class IndexingDefaults
{
	/// <summary>Percentage of outdated files in a chunk that makes the whole chunk be rebuilt.</summary>
	public const int MinValidFileFractionPerChunk = 25;

	/// <summary>Percentage of outdated or missing files in the first chunk that makes it be rebuilt.</summary>
	public const int MinCoverageForFirstChunk = 50;

	/// <summary>Number of source files outside every chunk that makes a new chunk be created.</summary>
	public const int MinFilesInLinkedChunk = 100;

	/// <summary>Memory (MB) that building a chunk aims to stay within.</summary>
	public const int DefinitionLinkerMemorySoftLimitMB = 512;

	public const bool EnableMultithreadedParsing = true;

	/// <summary>One parse thread for each processor, at least one.</summary>
	public static readonly int MaxParseThreads = Math.Max(1, Environment.ProcessorCount);

	/// <summary>Memory (MB) all parse threads together may use in the 32-bit engine.</summary>
	public const int MultiThreadParserMemoryLimit = 1024;
}
