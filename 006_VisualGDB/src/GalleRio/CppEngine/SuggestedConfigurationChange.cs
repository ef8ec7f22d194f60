namespace GalleRio.CppEngine
{
	/// <summary>
	/// A change to the project settings that would resolve missing headers, listed among the found
	/// directories.
	/// </summary>
	public abstract class SuggestedConfigurationChange : DiscoveredHeaderDirectoryEntry
	{
		/// <summary>
		/// True when other suggests the same change, so a refreshed list can keep the existing row.
		/// </summary>
		public abstract bool IsMatch(SuggestedConfigurationChange other);
	}
}
