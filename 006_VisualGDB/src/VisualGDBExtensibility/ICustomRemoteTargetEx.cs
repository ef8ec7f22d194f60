namespace VisualGDBExtensibility
{
	public interface ICustomRemoteTargetEx : ICustomRemoteTarget
	{
		IRemoteConsole CreateVirtualConsole();

		/// <summary>
		/// Reads at most maxSize bytes from the start of a file on the target.
		/// </summary>
		byte[] ReadFileHeader(string remotePath, int maxSize);
	}
}
