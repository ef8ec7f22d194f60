using BSPEngine;
using ZalmeZa.Commands;

/// <summary>
/// A started GDB server (or debug stub): its console, how to tell that it has started, how its
/// output is classified, and the port it reported, filled in once it has started.
/// </summary>
public class LaunchResult
{
	/// <summary>The machine the server runs on; null for the local machine.</summary>
	public readonly RemoteHostSettings host;
	/// <summary>The console of the server process.</summary>
	public ITerminalSession tool;
	/// <summary>Start timeout and the regex that marks a started server.</summary>
	public VisualGDBProjectHelpers.CommonGDBServerSettings settings;
	/// <summary>Sorts the server's output lines into errors, warnings and plain text; may be null.</summary>
	public IConsoleOutputClassifier classifier;
	/// <summary>The port read from the server's start message; 0 until one is read.</summary>
	public int port;

	public LaunchResult(RemoteHostSettings host)
	{
		this.host = host;
	}
}
