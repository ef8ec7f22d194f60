namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Turns the raw bytes of a watched value into text (e.g. hex, decimal, a plugin's own form).
	/// </summary>
	public interface ILiveWatchFormatter
	{
		/// <summary>
		/// Stays the same between sessions, so a chosen formatter can be remembered.
		/// </summary>
		string ID { get; }

		string FormatValue(byte[] value);
	}
}
