/// <summary>
/// What happened to a unit when the build cache tells its message channels: Loaded and Reloaded
/// ask the channels which symbols they need before the session is opened.
/// </summary>
public enum ChannelContext
{
	Reloaded,
	Loaded,
	Added,
	Unloaded,
	Removed,
}
