namespace MeldeTia.Tools
{
	public static partial class PathUtils
	{
		/// <summary>
		/// Where a file ends up when it is moved to <paramref name="newDirectory"/>: the directory
		/// joined with the file's name (an empty or null directory leaves the bare name). The
		/// separator follows the directory's own style.
		/// </summary>
		public static string GetMovedPath(string path, string newDirectory)
		{
			string name = GetFileName(path);
			if (string.IsNullOrEmpty(newDirectory))
				return name;
			char separator = newDirectory.IndexOf('/') >= 0 && newDirectory.IndexOf('\\') < 0 ? '/' : '\\';
			return newDirectory.TrimEnd('\\', '/') + separator + name;
		}
	}
}
