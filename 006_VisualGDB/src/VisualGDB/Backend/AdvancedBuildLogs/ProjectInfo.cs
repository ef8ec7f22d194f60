namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The project a build log line or message belongs to; the log offers one filter per project
	/// name.
	/// </summary>
	public class ProjectInfo
	{
		public ProjectInfo(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public override string ToString() => Name;
	}
}
