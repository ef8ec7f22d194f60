/*
 * Declares status enums for background indexing and file parsing; each member name starts with an
 * abbreviation of its enum, e.g. gfto for GlobalFileTableOperation and bio for
 * BackgroundIndexOperation.
 */
using MeldeTia;

namespace CppEngine
{
	public enum GlobalFileTableOperation
	{
		gftoNone,
		gftoCheckingForModifications,
		gftoScanningFile,
		gftoDone,
		gftoBypassed,
	}

	public enum BackgroundIndexOperation
	{
		bioIdling,
		bioFindingCommonIncludes,
		bioCreatingInitialRDBList,
		bioBuildingInitialRDB,
		bioLinkingRDBFiles,
		bioParsingSourceFile,
		bioOpeningGlobalCache,
		bioSearchingGlobalIndex,
	}

	public enum BackgroundOperationStatus
	{
		/// <summary>
		/// The three statuses take 0, 1 and 2, so bosStarted is the default.
		/// </summary>
		bosStarted, bosRunning, bosFinished
	}

	public enum FileParsingStage
	{
		fpsBuildingPCH,
		fpsBuildingPreamble,
		fpsSavingPSF,
		fpsParsingFileBody,
		fpsFallbackParsing,
		fpsAnalyzingReferences,
		fpsAnalyzingReferencesLightweight,
	}
}
