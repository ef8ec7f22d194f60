namespace VisualTTY
{
	/// <summary>
	/// What a suggestion of the smart terminal's popup list stands for, shown in its tooltip: a
	/// file or directory, a path, or a command option.
	/// </summary>
	public abstract class VirtualTerminalPopupSummary
	{
		/// <summary>A file or a directory on the remote machine.</summary>
		public class FileOrDirectoryInfo : VirtualTerminalPopupSummary
		{
			public string FullPath;
			public bool IsDirectory;
			/// <summary>Size in bytes of a file; 0 for a directory.</summary>
			public long Size;
		}

		/// <summary>A command found at a full path (such as /usr/bin/ls).</summary>
		public class PathInfo : VirtualTerminalPopupSummary
		{
			public string FullPath;
		}

		/// <summary>An option of a command and what it does.</summary>
		public class OptionInfo : VirtualTerminalPopupSummary
		{
			public string Option;
			public string Description;
		}
	}
}
