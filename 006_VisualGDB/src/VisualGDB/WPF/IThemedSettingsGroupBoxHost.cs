namespace VisualGDB.WPF
{
	/// <summary>
	/// Marks a window whose settings group boxes take the themed look; the group boxes look for
	/// it among their parents.
	/// </summary>
	public interface IThemedSettingsGroupBoxHost
	{
	}
}
