using System;
using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A target machine that a plugin reaches in its own way: it runs commands and moves files.
	/// </summary>
	public interface ICustomRemoteTarget : IDisposable
	{
		ExpectedEnvironmentStyle ExpectedEnvironmentStyle { get; }

		/// <summary>
		/// A folder on the target for temporary files.
		/// </summary>
		string TemporaryPath { get; }

		IRemoteCommand CreateRemoteCommand(string command, string workingDirectory, string stdinText, EnvironmentVariableRecord[] environment, CommandFlags flags);
		void RetrieveFile(string remotePath, string localPath, ILongOperationCallbacks callbacks);
		void SendFiles(string remoteDirectory, IEnumerable<QueuedUploadedFile> files, ILongOperationCallbacks callbacks);
	}
}
