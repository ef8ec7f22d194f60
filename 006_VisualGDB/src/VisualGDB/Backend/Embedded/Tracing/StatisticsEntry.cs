namespace VisualGDB.Backend.Embedded.Tracing
{
	/// <summary>
	/// One line of the global coverage statistics of a traced session.
	/// </summary>
	public class StatisticsEntry
	{
	}
}
