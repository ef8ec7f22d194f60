/*
 * Names a selectable time unit and formats a raw long value as display text in that unit.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface IRealTimeTimeUnit
	{
		string SelectableName { get; }
		string FormatValue(long rawValue);
	}
}
