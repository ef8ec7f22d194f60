namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// The older way a formatter turns the raw bytes of a watched value into a number for graphs.
	/// </summary>
	public interface IDeprecatedLiveWatchFormatter
	{
		object ToNumber(byte[] value);
	}
}
