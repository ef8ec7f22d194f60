namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a build run is asked to do.
	/// </summary>
	public enum BuildMode
	{
		Build,
		Rebuild,
		Clean,
		/// <summary>
		/// Build and clean through MSBuild rather than the project's own build system.
		/// </summary>
		MSBuild,
		MSBuildClean,
		PreBuild,
		PostBuild,
		PreClean,
		PostClean,
		/// <summary>
		/// Builds before the tests run.
		/// </summary>
		RunTests,
		/// <summary>
		/// Builds before the program is started.
		/// </summary>
		Launch,
	}
}
