namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Where and how a project of the old settings format was built.
	/// </summary>
	public enum BuildType
	{
		LocalWin32,
		RemoteUnix,
		Android,
		/// <summary>
		/// Build and debug commands are all given by the user.
		/// </summary>
		FullCustom,
	}
}
