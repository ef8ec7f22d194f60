/*
 * Pairs a built test binary's full path with its source directory.
 */
using ZalmeZa;

namespace VisualGDB.Backend.Subsystems
{
	public struct  BuiltTestBinary
	{
		public string FullPath;
		public string SourceDirectory;
	}
}
