using VisualGDB.Core.CMakeClient;

/// <summary>
/// The files CMake read while configuring a project (its CMakeLists.txt files, included scripts,
/// toolchain files), with the project's source directory that relative paths start from. The
/// project tree shows them under "CMake Files". The tree shows the set as a node of its own (BuildRequest3), and its file nodes name the
/// set as their category (IItemExpandable).
/// </summary>
public class BuildFileSet : BuildRequest3, IItemExpandable
{
	public readonly string SourceDirectory;
	public readonly CMakeFileAPIModel.Files.Input[] Inputs;

	public BuildFileSet(string sourceDirectory, CMakeFileAPIModel.Files.Input[] inputs)
	{
		SourceDirectory = sourceDirectory;
		Inputs = inputs ?? new CMakeFileAPIModel.Files.Input[0];
	}

	public string UniqueID => "cmake-files:" + SourceDirectory;

	public override string ToString() => SourceDirectory;
}
