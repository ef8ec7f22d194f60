using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MeldeTia.Tools
{
	/// <summary>
	/// The one part of the path helpers that asks the file system: the real location of a path
	/// whose folders may be symbolic links or junctions.
	/// </summary>
	public static partial class PathUtils
	{
		/// <summary>
		/// The full path of <paramref name="path"/> with every symbolic link and junction on the way
		/// resolved, as the system reports the file or folder's final location. A path that does not
		/// exist, or that the system can't resolve, is returned as its plain full path; null stays
		/// null.
		/// </summary>
		public static string ApplySymlink(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			string full;
			try
			{
				full = Path.GetFullPath(path);
			}
			catch (Exception)
			{
				return path;
			}
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return full;
			try
			{
				using (SafeFileHandle handle = CreateFile(full, 0, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero))
				{
					if (handle.IsInvalid)
						return full;
					var buffer = new StringBuilder(1024);
					uint length = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
					if (length == 0)
						return full;
					if (length >= buffer.Capacity)
					{
						buffer = new StringBuilder((int)length + 1);
						length = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
						if (length == 0 || length >= buffer.Capacity)
							return full;
					}
					return StripLongPathPrefix(buffer.ToString());
				}
			}
			catch (Exception)
			{
				return full;
			}
		}

		/// <summary>The same as ApplySymlink: the real location of the path.</summary>
		public static string ToRealPath(string path) => ApplySymlink(path);

		/// <summary>\\?\C:\a gives C:\a, \\?\UNC\server\share gives \\server\share.</summary>
		static string StripLongPathPrefix(string path)
		{
			if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
				return @"\\" + path.Substring(8);
			if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
				return path.Substring(4);
			return path;
		}

		const uint FileShareAll = 7;
		const uint OpenExisting = 3;
		const uint FileFlagBackupSemantics = 0x02000000;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder filePath, uint filePathLength, uint flags);
	}
}
