/*
 * Records how a Linux project's sources are reached (direct remote access, a mounted directory or
 * a transfer action) and resolves remote and local source directories from whichever record is
 * set. Both paths have build variables expanded relative to the project directory.
 */
using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Linux
{
	public struct LinuxSourceDispositionSettings
	{
		public SourceTransferAction SourceTransferRecord;
		public MountedDirectoryEntry MountRecord;
		public string RemoteDirectoryForDirectAccess;
		public string AlternativeSourceDirectory_Local;
		public string AlternativeBuildDirectoryEncodedWithVars;
		public string UnexpandedRemoteSourceDirectory;
		public bool SourcesDownloadedFromRemoteMachine;

		public string GetRemoteSourceDirectory(string projectDir)
		{
			string ret = null;
			// Priority is the direct-access directory, then the mount record, then the transfer
			// record; if none is set, null goes to ExpandMacros.
			if (RemoteDirectoryForDirectAccess != null)
				ret = RemoteDirectoryForDirectAccess;
			else if (MountRecord != null)
				ret = MountRecord.RemoteDirectory;
			else if (SourceTransferRecord != null)
				ret = SourceTransferRecord.RemoteDirectory;
			// No project settings object is passed; the expander receives only projectDir as
			// context.
			BuildVariableExpander flags = new BuildVariableExpander((VisualGDBProjectSettings)null, projectDir);
			return flags.ExpandMacros(ret);
		}

		public string GetLocalSourceDirectory(string projectDir)
		{
			string ret = null;
			// The mount record takes precedence over the transfer record.
			if (MountRecord != null)
				ret = MountRecord.LocalDirectory;
			else if(this.SourceTransferRecord != null)
				ret = SourceTransferRecord.LocalDirectory;
			// Example: a transfer record with an empty LocalDirectory resolves to projectDir.
			if (string.IsNullOrEmpty(ret))
				ret = projectDir;
			BuildVariableExpander flags = new BuildVariableExpander((VisualGDBProjectSettings)null, projectDir);
			return flags.ExpandMacros(ret);
		}
	}
}
