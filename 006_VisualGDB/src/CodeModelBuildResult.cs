using System.Collections.Generic;
using GalleRio.CppEngine;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The code model an IntelliSense setup builds from a project's compile commands: the compiler
/// flags of every source file, by path as well as in order, the toolchain they were taken from,
/// whether every file could be handled, and how files the engine already has are attached again.
/// The one-letter members are the names older builders fill in.
/// </summary>
internal class CodeModelBuildResult
{
	public List<ProjectCompilerFlags> Files = new List<ProjectCompilerFlags>();
	public Dictionary<string, ProjectCompilerFlags> FilesByPath = new Dictionary<string, ProjectCompilerFlags>();
	/// <summary>False when some files were left out (no flags could be worked out for them).</summary>
	public bool IsComplete;
	public ExistingFileReattachingMode ReattachingMode;
	/// <summary>The toolchain of the build the flags come from; null when the project names none.</summary>
	public ManagedToolchain Toolchain;

	public ManagedToolchain a { get { return Toolchain; } set { Toolchain = value; } }
	public List<ProjectCompilerFlags> b { get { return Files; } set { Files = value; } }
	public bool d { get { return IsComplete; } set { IsComplete = value; } }
	public ExistingFileReattachingMode e { get { return ReattachingMode; } set { ReattachingMode = value; } }
	public Dictionary<string, ProjectCompilerFlags> f { get { return FilesByPath; } set { FilesByPath = value; } }
}
