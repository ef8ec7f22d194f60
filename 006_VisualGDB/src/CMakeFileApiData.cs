using VisualGDB.Core.CMakeClient;

/// <summary>
/// A CMake code model as the model cache loads it, from the CMake server or the file API or from
/// the copy kept for the next session: the project model, the files CMake read, the cache
/// variables and the context object the load was started with.
/// </summary>
internal class CMakeFileApiData
{
	/// <summary>The project model with its targets; null when the reply had no code model.</summary>
	public readonly ProjectModel Model;
	/// <summary>The CMake input files; null when CMake did not report them.</summary>
	public readonly BuildFileSet Files;
	/// <summary>The CMake cache; null when CMake did not report it.</summary>
	public readonly CMakeFileAPIModel.Cache Cache;
	/// <summary>What the caller passed when it asked for the model.</summary>
	public readonly object Context;

	public CMakeFileApiData(ProjectModel model, BuildFileSet files, CMakeFileAPIModel.Cache cache, object context)
	{
		Model = model;
		Files = files;
		Cache = cache;
		Context = context;
	}
}
