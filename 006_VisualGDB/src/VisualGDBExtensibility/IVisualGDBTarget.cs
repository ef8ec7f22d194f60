using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A machine that plugins run commands on and move files to and from.
	/// </summary>
	public interface IVisualGDBTarget
	{
		string HostName { get; }

		CommandOutput RunCommandSynchronously(string executable, string arguments, string workingDirectory, Dictionary<string, string> environmentVariables);
		/// <summary>
		/// timeoutMS -1 waits with no limit.
		/// </summary>
		CommandOutput RunCommandSynchronously(ProcessLaunchParameters parameters, int timeoutMS);

		IAsyncProcess CreateAsynchronousProcess(string executable, string arguments, string workingDirectory, Dictionary<string, string> environmentVariables);
		IAsyncProcess CreateAsynchronousProcess(ProcessLaunchParameters parameters);

		void DownloadDirectoryWithGUI(string dirRemote, string dirLocal, string title, string extraParameters);
		void UploadDirectoryWithGUI(string dirLocal, string dirRemote, string title, string extraParameters);
		void DownloadFile(string remotePath, string localPath);
		void UploadFile(string localPath, string remotePath);
	}
}
