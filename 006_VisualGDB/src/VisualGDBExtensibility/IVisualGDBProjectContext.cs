namespace VisualGDBExtensibility
{
	/// <summary>
	/// The project a plugin works for: its settings and the machines it builds and deploys on.
	/// </summary>
	public interface IVisualGDBProjectContext
	{
		string ProjectSettingsFile { get; }

		object ProjectSettingsObject { get; }

		/// <summary>
		/// The machine the IDE runs on.
		/// </summary>
		IVisualGDBTarget LocalTarget { get; }

		IVisualGDBTarget BuildTarget { get; }

		IVisualGDBTarget DeploymentTarget { get; }

		IVisualGDBTarget ConnectToTarget(string hostname, string username);
	}
}
