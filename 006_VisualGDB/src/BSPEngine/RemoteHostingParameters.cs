namespace BSPEngine
{
	/// <summary>
	/// How a debug tool is found on a remote host: located automatically, or at ExplicitPath.
	/// </summary>
	public class RemoteHostingParameters
	{
		public RemoteToolMode Mode;
		public string ExplicitPath;
	}
}
