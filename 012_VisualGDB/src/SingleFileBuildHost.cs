using VisualGDB.ProjectEngine;

/// <summary>A project that can compile (or preprocess, or assemble) one of its source files on its own.</summary>
public interface SingleFileBuildHost
{
	bool CanBuildSingleFile(string filePath, SingleFileBuildMode mode);

	void BuildSingleFile(string filePath, SingleFileBuildMode mode);
}
