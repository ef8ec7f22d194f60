namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A formatter that can turn raw bytes into a number itself; null means it can't for these bytes.
	/// </summary>
	public interface ILiveWatchFormatter2
	{
		object ToNumber2(byte[] value);
	}
}
