using System;
using System.Collections.Generic;
using BSPEngine;

internal partial class ProjectContext3
{
	/// <summary>
	/// Tests the toolchain with the settings being edited: the build step of the project asks the
	/// compiler for its include directories, forced includes and macros, and those not in the
	/// target build context yet are added to it. testResults says what was found. Throws when the
	/// project has no build step or the compiler gives no answer (OperationCanceledException when
	/// the user cancels the test).
	/// </summary>
	public void ApplyBuildContext(BuildProjectContext target, out List<string> testResults)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		testResults = new List<string>();

		var step = Subsystem ?? throw new Exception("The project has no build step to test the toolchain with");
		RawGCCSpecs specs = step.GetRawGccSpecs(BuildContext) ?? throw new Exception("The toolchain did not report its include directories and macros");

		int dirs = target.IncludeDirectories.Count, forced = target.ForcedIncludes.Count, macros = target.PreprocessorMacros.Count;
		target.ImportSpecs(specs);
		testResults.Add(string.Format("The compiler reports {0} include directories, {1} forced includes and {2} preprocessor macros.", specs.RawIncludeDirs.Count, specs.ForcedIncludeFiles.Count, specs.PreprocessorMacros.Count));
		testResults.Add(string.Format("{0} include directories, {1} forced includes and {2} macros were added to the IntelliSense settings.", target.IncludeDirectories.Count - dirs, target.ForcedIncludes.Count - forced, target.PreprocessorMacros.Count - macros));
	}
}
