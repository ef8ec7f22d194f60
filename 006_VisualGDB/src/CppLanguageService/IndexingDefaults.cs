using System;

namespace CppLanguageService
{
	/// <summary>
	/// The values the global cache settings start with: a chunk is rebuilt once a quarter of its
	/// files are outdated (half for the first chunk), a new chunk is made for 100 uncovered files,
	/// and the cache is updated on every CPU core within the memory limits below (in MB).
	/// </summary>
	public static class IndexingDefaults
	{
		public const int MinValidFileFractionPerChunk = 25;
		public const int MinCoverageForFirstChunk = 50;
		public const int MinFilesInLinkedChunk = 100;
		public const int DefinitionLinkerMemorySoftLimitMB = 512;
		public const bool EnableMultithreadedParsing = true;
		public static readonly int MaxParseThreads = Environment.ProcessorCount;
		/// <summary>The memory the 32-bit engine may use for parsing on several threads, in MB.</summary>
		public const int MultiThreadParserMemoryLimit = 1024;
	}
}
