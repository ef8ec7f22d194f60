using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Raised when a project's IntelliSense configuration changed. Profile is null when no new
	/// profile could be built; AllFiles, when set, replaces the project's source list.
	/// </summary>
	public class ConfigurationInvalidatedProjectArgs : EventArgs
	{
		public JalsaVioProfile Profile;
		public SourceFileCollection AllFiles;
		public ExistingFileReattachingMode ActionForPreviouslyOpenedFiles;
		public bool ReparseOpenFiles;
	}
}
