/*
 * Defines XML-serializable custom actions that run on an Android device. Each action inherits the
 * target device name from a shared abstract base, returns a fixed or direction-dependent icon
 * index, and builds its display text from its public fields when ToString is called.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using ManagedLibSSH2.QuickSync;

namespace VisualGDBProjectHelpers
{
	public abstract class AndroidCustomAction : CustomActionBase
	{
		public string AndroidDeviceName;
	}

	public class AndroidCommandLineAction : AndroidCustomAction
	{
		public string Command, Arguments, WorkingDirectory;
		public ModifiedEnvirionment Environment; 
		public override int IconIndex { get { return 1; } }
		public override string ToString()
		{
			// A null Command gets placeholder text. The other fields are not checked and format as
			// empty when null.
			if (Command == null)
				return "Undefined command-line command";
			return string.Format("Run \"{0} {1}\" in directory \"{2}\" on {3}", Command, Arguments, WorkingDirectory, AndroidDeviceName);
		}
	}

	public class AndroidFileTransferAction : AndroidCustomAction
	{
		public string AndroidFilePath, LocalFilePath;
		public bool PushNotPull = true;
		/// <summary>
		/// Pushing returns 2 and pulling returns 4, so the icon follows the copy direction.
		/// </summary>
		public override int IconIndex { get { return PushNotPull ? 2 : 4; } }
		public override string ToString()
		{
				// PushNotPull decides which path and machine are shown as source and which as
				// destination. When it is true, the local file on the user-friendly computer name
				// is described as copied to the Android path on the device. When it is false, both
				// pairs swap.
				return string.Format("Copy file {0} on {1} to {2} on {3}",
					PushNotPull ? LocalFilePath : AndroidFilePath,
					PushNotPull ? RemoteHostSettings.GetUserFriendlyComputerName() : AndroidDeviceName,
					PushNotPull ? AndroidFilePath : LocalFilePath,
					PushNotPull ? AndroidDeviceName : RemoteHostSettings.GetUserFriendlyComputerName()
				);
		}
	}

	public class AndroidSourceTransferAction : AndroidCustomAction
	{
		public string AndroidDirectory, LocalDirectory = "$(ProjectDir)";
		public List<string> FileMasks;
		public bool TransferNewFilesOnly = true, IncludeSubdirectories = true;
		public List<string> SelectedDirectories;
		public override int IconIndex { get { return 3; } }
		public override string ToString()
		{
			return string.Format("Transfer files from {0} to {1} on {2}", LocalDirectory, AndroidDirectory, AndroidDeviceName);
		}
	}

	public class AndroidDirectoryTransferAction : AndroidCustomAction
	{
		public string AndroidDirectory, LocalDirectory;
		public override int IconIndex { get { return 5; } }
		public override string ToString()
		{
			return string.Format("Copy directory {0} on {1} to {2} on {3}", AndroidDirectory, AndroidDeviceName,
				LocalDirectory, RemoteHostSettings.GetUserFriendlyComputerName());
		}
	}
}
