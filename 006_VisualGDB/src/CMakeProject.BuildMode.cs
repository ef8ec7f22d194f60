internal partial class CMakeProject
{
	/// <summary>
	/// Where loading the project's CMake code model stands. The project tree shows a "loading"
	/// node while it is a, an error node when it is b, and the targets once it is e.
	/// </summary>
	public enum BuildMode
	{
		/// <summary>Loading: CMake is (re)configuring and the code model is not there yet.</summary>
		a,
		/// <summary>Failed: configuring the project or reading its code model gave an error.</summary>
		b,
		/// <summary>Loaded: the code model is up to date and the CMake session is live.</summary>
		e,

		// The names the tree's command handler uses for the three states.
		None = a,
		Rebuilding = b,
		Ready = e,
	}
}
