/*
 * Declares the contract for working with a remote host: browsing and listing files, and running
 * commands either singly, which returns an exit code, output lines and a match flag, or as a
 * titled sequence that returns nothing. RemoteCommandFlags combine, so 3 means both UseSUDO and
 * NoTerminalEmulation.
 */
using System;
using System.Windows;

namespace BSPEngine
{
	[Flags]
	public enum RemoteCommandFlags
	{
		None = 0,
		UseSUDO = 1,
		NoTerminalEmulation = 2,
	}

	public struct RemoteCommandRunResult
	{
		public int ExitCode;
		public string[] Output;
		public bool IsMatch;
	}

	public interface IRemoteHostingContext
	{
		string HostName { get; }
		RemoteHostingParameters Parameters { get; }
		string BrowseForFiles(string initialDirectory, string title, string filter);
		string[] GetFilesInDirectory(string directory, bool recursive);
		RemoteCommandRunResult RunRemoteCommand(RemoteCommand command);
		void RunRemoteCommandSequence(string title, RemoteCommand[] commands);
	}
}
