using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Receives the output of a running command line by line, and its end with the exit code
	/// (null when the command did not exit normally).
	/// </summary>
	public interface ITextOutput
	{
		void LineReceived(IManagedCommand sender, StandardStreamType stream, string line);
		void SessionTerminated(IManagedCommand sender, int? exitCode);
	}
}
