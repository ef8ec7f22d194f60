namespace VisualGDBExtensibility
{
	/// <summary>
	/// Marks the class of a project extension assembly that the project context creates, through
	/// its public parameterless constructor, when the project settings name that assembly. The
	/// build calls it before and after the project's build commands.
	/// </summary>
	public interface IVisualGDBExtensionFactory
	{
		/// <summary>
		/// Called before the build commands run; setting <paramref name="skipBuild"/> makes the
		/// build succeed without running them.
		/// </summary>
		void OnProjectBuildStarting(BuildMode mode, ref bool skipBuild);

		/// <summary>Called after the build commands ran, with their result.</summary>
		void OnProjectBuildDone(BuildMode mode, bool succeeded);
	}
}
