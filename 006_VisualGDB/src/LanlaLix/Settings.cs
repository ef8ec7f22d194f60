/*
 * Plain settings holders for the profiler: the top-level class groups Linux and embedded profiling
 * options with a session file location and name.
 */
using MeldeTia.Logic;

namespace LanlaLix
{
	public class LanlaLixSettings
	{
		public LinuxProfilingSettings Linux { get; set; }
		public string SessionFileDirectory { get; set; }
		public string SessionName { get; set; }
		public EmbeddedProfilingSettings Embedded;
	}

	public class LinuxProfilingSettings
	{
		public int GDBPort { get; set; } = 2000;
		public LinuxProfilingMode Mode { get; set; }
		public int SeparateCallers { get; set; }
		public string ExtraValgrindFlags { get; set; }
	}
}
