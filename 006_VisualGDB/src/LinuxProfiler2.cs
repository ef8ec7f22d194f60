using System.IO;
using System.Reflection;

/// <summary>
/// Where the profiler's helper tool is: the program that merges symbol lists (--mergesyms) and
/// converts gcov output (--gcov). It ships beside the add-in's own assembly.
/// </summary>
internal static class LinuxProfiler2
{
	/// <summary>Full path of the symbol and coverage helper tool.</summary>
	public static string QuickSymbolsPath => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "QuickSymbols.exe");

	/// <summary>The same tool, as the coverage converter names it.</summary>
	public static string v => QuickSymbolsPath;
}
