using System;

namespace SmarTTY
{
	/// <summary>
	/// The terminal program's start: the core library's App, which reads the command line
	/// (/ssh:, /job:, a saved connection's name) on its startup.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main()
		{
			return new GUI.App().Run();
		}
	}
}
