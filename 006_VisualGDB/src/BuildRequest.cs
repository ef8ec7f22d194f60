using System;
using VisualGDB.Interfaces;
using ZalmeZa.Commands;

/// <summary>
/// What a build log scope is opened for: the tool run, its name, kind and working directory, and
/// the files it works on when a parser finds them in the output.
/// </summary>
[Serializable]
public struct BuildRequest
{
	public CommandLineAction Command;
	public string Name;
	public ParsedBuildToolType ToolType;
	public string WorkingDirectory;
	/// <summary>
	/// With Allow set, a message repeated in the scope replaces the one recorded before.
	/// </summary>
	public AccessFlags3 Flags;
	public string SourceFile;
	public string OutputFile;
}
