using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// The compiler flags that a CMake project's code model gives IntelliSense: one flag set per file
/// group of every target (Files), the flag set of each source file by its full path (FilesByPath,
/// compared without case), and how files the engine already has are attached again (ReattachingMode).
/// </summary>
internal class CMakeCodeModelFlags
{
	public Dictionary<string, ProjectCompilerFlags> FilesByPath;
	public List<ProjectCompilerFlags> Files;
	public ExistingFileReattachingMode ReattachingMode;
}
