using System.IO;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A custom remote target that can open a named pipe (FIFO) on the target as a plain stream,
	/// so a test runner can read the reports the test program writes into it.
	/// </summary>
	public interface ITargetWithRawPipes
	{
		/// <summary>Opens the pipe at the given path on the target for reading.</summary>
		Stream OpenPipeForReading(string path);
	}
}
