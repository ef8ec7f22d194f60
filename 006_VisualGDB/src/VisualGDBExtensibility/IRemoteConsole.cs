namespace VisualGDBExtensibility
{
	/// <summary>
	/// A console on the target that other programs can use; Path names it there (e.g. a pty).
	/// </summary>
	public interface IRemoteConsole : IRemoteCommand
	{
		string Path { get; }
	}
}
