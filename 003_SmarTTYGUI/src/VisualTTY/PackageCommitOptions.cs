namespace VisualTTY
{
	/// <summary>
	/// How the package manager applies the checked packages.
	/// </summary>
	public class PackageCommitOptions
	{
		/// <summary>Answers the package manager's confirmation questions with "yes".</summary>
		public bool AssumeYes = true;
	}
}
