/*
 * Selects whether times are shown as ticks, seconds or a percentage.
 */
namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	public enum TimeDisplayMode
	{
		Ticks,
		Seconds,
		Percent
	}
}
