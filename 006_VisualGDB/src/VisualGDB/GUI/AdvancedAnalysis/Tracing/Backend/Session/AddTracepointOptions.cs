namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// How new tracepoints are added: at a given source location, or interactively (the user
	/// picks where, and Location is empty).
	/// </summary>
	public class AddTracepointOptions
	{
		public readonly bool Interactive;
		public readonly SourceLocation2 Location;

		public AddTracepointOptions(bool interactive, SourceLocation2 location)
		{
			Interactive = interactive;
			Location = location;
		}
	}
}
