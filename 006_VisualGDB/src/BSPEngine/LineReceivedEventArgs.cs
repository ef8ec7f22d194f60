using System;

namespace BSPEngine
{
	/// <summary>
	/// One line of output from an external tool, without its line break.
	/// </summary>
	public class LineReceivedEventArgs : EventArgs
	{
		public readonly string Line;

		public LineReceivedEventArgs(string line)
		{
			Line = line;
		}
	}
}
