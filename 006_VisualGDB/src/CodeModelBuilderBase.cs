using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// What a project hands to the IntelliSense engine to set it up: it lists the project's source
/// files (marking the enabled ones), then builds the code model with the compiler flags of each.
/// </summary>
internal interface CodeModelBuilderBase
{
	/// <summary>Adds the source files to <paramref name="files"/>, enabled when <paramref name="enabledFiles"/> says so.</summary>
	void CollectSourceFiles(SourceFileCollection files, Dictionary<string, bool> enabledFiles);

	CodeModelBuildResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> enabledFiles, IntelliSenseSetupProgressObject progress, JalsaVioProfile profile);
}
