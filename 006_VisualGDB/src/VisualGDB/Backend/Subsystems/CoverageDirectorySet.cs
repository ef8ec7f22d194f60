/*
 * Relates coverage paths across machines: the build-time directory on the build machine, the base
 * directory on the Windows machine, the run-time directory on the target, and an alternative note
 * file directory.
 */
namespace VisualGDB.Backend.Subsystems
{
	public struct  CoverageDirectorySet
	{
		public string BuildTimeDirectoryOnBuildMachine;
		public string BaseDirectoryOnWindowsMachine;
		public string RunTimeDirectoryOnTarget;
		public string AlternativeNoteFileDirectoryOnBuildMachine;
	}
}
