using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// The compiler flags that a CMake project's code model gives IntelliSense: one flag set per file
/// group of every target (e), the flag set of each source file by its full path (d, compared
/// without case), and how files the engine already has are attached again (b).
/// </summary>
internal class na2
{
	public Dictionary<string, ProjectCompilerFlags> d;
	public List<ProjectCompilerFlags> e;
	public ExistingFileReattachingMode b;
}
