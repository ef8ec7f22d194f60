namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A live watch plugin: a class with a public parameterless constructor in a plugin assembly,
	/// created for a debugged program whose symbols its plugin.xml requires.
	/// </summary>
	public interface ILiveWatchPlugin
	{
	}
}
