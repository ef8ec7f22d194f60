namespace GalleRio
{
	/// <summary>
	/// Settings of a project node in the update catalog; the catalog only carries them.
	/// </summary>
	public class ProjectSettings
	{
	}
}
