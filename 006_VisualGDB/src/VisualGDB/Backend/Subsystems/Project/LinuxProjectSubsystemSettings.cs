/*
 * XML-serialized settings of a Linux project: the build and deployment hosts, how the sources
 * reach the build host, and options for building, cleaning and deployment tests.
 */
using System.Xml.Serialization;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Project
{
	[XmlType("com.visualgdb.project.linux")]
	public class LinuxProjectSubsystemSettings : ProjectSubsystemSettingsBase, ILinuxSettingsSource
	{
		public RemoteHostSettings BuildHost;
		public RemoteHostSettings DeploymentHost;
		public SourceTransferAction MainSourceTransferCommand;
		public MountedDirectoryEntry MountInfo;

		public string DirectAccessDirectory;
		public bool AllowChangingHostForMainCommands;

		/// <summary>
		/// True only when there is no direct-access directory, no mount and the main transfer
		/// command uses a local cache; a null command counts as false.
		/// </summary>
		public bool UsesLocalCache => DirectAccessDirectory == null && MountInfo == null && (MainSourceTransferCommand?.UsesLocalCache ?? false);

		public bool SkipBuildIfNoSourceFilesChanged;
		public string MainSourceDirectoryForLocalBuilds = "$(ProjectDir)";

		public bool IgnoreFileTransferErrors;
		public bool RemoveRemoteDirectoryOnClean;

		public bool SkipDeploymentTests;
		public SynchronizedDirectory[] SynchronizedDirectories;
        public SysrootSource AlternateSysrootSource;
    }
}
