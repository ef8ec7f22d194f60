using System;
using System.Threading;

/// <summary>
/// A file system that a pipe file server serves to its clients: file stats, file contents for
/// editors, the folder the client starts in, and notifications when new stats arrive. Callbacks
/// that must run on the server's thread are handed to it through ThreadStartRequested.
/// </summary>
public interface FileSystemProvider
{
	string DefaultWorkingFolder { get; }

	event EventHandler<EntryChangedEventArgs> StatReceived;

	event Action<ThreadStart> ThreadStartRequested;

	/// <summary>One result per path, in the same order.</summary>
	ProjectGroup2[] GetFileStats(string[] paths);

	FileContentResult OpenFile(string path);
}
