namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// What the terminal program reads about the files of the session's machine.
	/// </summary>
	public static class SSHClient
	{
		/// <summary>One entry of a remote folder listing.</summary>
		public struct FileAttributes
		{
			public string Name;
			public bool IsDirectory;
			public bool IsSymbolicLink;
			/// <summary>Size in bytes.</summary>
			public long Length;

			public long Size => Length;

			public override string ToString() => Name;
		}
	}
}
