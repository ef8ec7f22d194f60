/*
 * Declares enums for file synchronisation: include or exclude actions, the condition under which a
 * target file is overwritten, and numbered warning types. The warning codes are pinned explicitly
 * in two blocks, 0 to 6 and 128 to 141.
 */
using MeldeTia;

namespace ManagedLibSSH2.QuickSync
{
	public enum QuickSyncAction
	{
		Include,
		Exclude
	}

	public enum QuickSyncOverwriteTrigger
	{
		Always,

		Stat,

		LocalCache,

		OnlyIfMissing,
	}

	public enum QuickSyncWarningType
	{
		CannotCreateTargetDirectory = 0,
		CannotDeleteTargetFile = 1,
		CannotRemoveTargetDirectory = 2,
		CannotExpandRecursiveDirectorySymlink = 3,
		CreateSymlinkFailed = 4,
		CreateHardlinkFailed = 5,
		CopyFileFailed = 6,
		/// <summary>
		/// Every value from 128 to 141 has bit 7 set and none from 0 to 6 does; explicit numbers
		/// also keep each value fixed if members are reordered.
		/// </summary>
		UnreadableSourceSymlink = 128,
		UnreadableRemoteDirectory = 129,
		UnreadableLocalDirectory = 130,
		CannotUpdateLocalFile = 131,
		CannotCreateTargetFile = 132,
		CannotReadRemoteFile = 133,
		CannotReadLocalFile = 134,
		StderrLine = 135,
		UnknownRemoteAction = 136,
		CannotStatLocalSymlink = 137,
		RemoteOutputCorrupt = 138,
		RemoteCommandFailed = 139,
		SkippingUnsupportedPath = 140,
		UsingSlowEngine = 141,
	}
}
