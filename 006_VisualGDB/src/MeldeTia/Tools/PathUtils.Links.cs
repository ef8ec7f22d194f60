using System;
using System.Collections.Generic;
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

		/// <summary>
		/// The target of the symbolic link at <paramref name="path"/> as the link stores it, with
		/// forward slashes, and true; a path that is no symbolic link (a plain file or folder, a
		/// junction) gives an empty target and false. Throws when the path cannot be opened.
		/// </summary>
		public static KeyValuePair<string, bool> ReadLink(string path)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return new KeyValuePair<string, bool>("", false);
			using (SafeFileHandle handle = CreateFile(path, 0, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero))
			{
				if (handle.IsInvalid)
					throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Cannot open " + path);
				var buffer = new byte[16 * 1024];
				if (!DeviceIoControl(handle, FsctlGetReparsePoint, IntPtr.Zero, 0, buffer, buffer.Length, out int returned, IntPtr.Zero) || returned < 20)
					return new KeyValuePair<string, bool>("", false);
				if (BitConverter.ToUInt32(buffer, 0) != ReparseTagSymlink)
					return new KeyValuePair<string, bool>("", false);
				// Symbolic link data: the substitute and print names (offset and length in bytes)
				// follow the tag header, then a flags word, then the names themselves.
				int substituteOffset = BitConverter.ToUInt16(buffer, 8), substituteLength = BitConverter.ToUInt16(buffer, 10);
				int printOffset = BitConverter.ToUInt16(buffer, 12), printLength = BitConverter.ToUInt16(buffer, 14);
				const int names = 20;
				string target = printLength > 0 && names + printOffset + printLength <= returned
					? Encoding.Unicode.GetString(buffer, names + printOffset, printLength)
					: Encoding.Unicode.GetString(buffer, names + substituteOffset, Math.Min(substituteLength, Math.Max(0, returned - names - substituteOffset)));
				if (target.StartsWith(@"\??\", StringComparison.Ordinal))
					target = target.Substring(4);
				return new KeyValuePair<string, bool>(target.Replace('\\', '/'), true);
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

		const uint FileFlagOpenReparsePoint = 0x00200000;
		const uint FsctlGetReparsePoint = 0x000900A8;
		const uint ReparseTagSymlink = 0xA000000C;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, int inBufferSize, byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder filePath, uint filePathLength, uint flags);
	}
}
