/*
 * Two enums: a three-way answer to an inclusion check and the phases of a symbol search.
 */
namespace CppEngine
{
	public enum InclusionCheckResult
	{
		DependencyDataUnavailable,
		ContainsFile,
		DoesNotContainFile
	}

	public enum SymbolSearchPhase
	{
		sspIdle,
		sspCreatingFileList,
		sspBuildingFiles,
		sspAccessingCache,
		sspUpdatingCache,
		sspCheckingNonCachedFiles,
		sspDone = 6,

		/// <summary>
		/// At 0x1000 (4096) this value stays clear of the 0 to 6 phase range.
		/// </summary>
		sspUpdatingGFT = 0x1000,
	};
}
