using System;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How GDB on the target writes file paths, so they can be mapped to Windows paths and back.
	/// The Cygwin and MinGW styles carry their flag bit, so a test of (style &amp; flgCygwin) covers
	/// both Cygwin forms.
	/// </summary>
	[Flags]
	public enum GDBPathStyle
	{
		/// <summary>
		/// Not set: a mapping combined with a base one keeps the base style.
		/// </summary>
		Default = 0,
		Unknown = Default,
		/// <summary>
		/// GDB reports Windows paths (C:\...).
		/// </summary>
		WindowsAbsolutePaths = 1,
		Windows = WindowsAbsolutePaths,
		/// <summary>
		/// GDB runs on a Unix machine; only file names can be matched.
		/// </summary>
		RemoteUnix = 2,
		/// <summary>
		/// GDB runs inside the Windows Subsystem for Linux.
		/// </summary>
		Win10LXSS = 3,

		flgCygwin = 0x10,
		flgMinGW = 0x20,

		/// <summary>
		/// C:\x becomes /cygdrive/c/x.
		/// </summary>
		CygwinCygdrive = flgCygwin | 1,
		/// <summary>
		/// C:\x becomes C:/x.
		/// </summary>
		CygwinUnixSlash = flgCygwin | 2,
		/// <summary>
		/// C:\x becomes /C/x.
		/// </summary>
		MinGWSingleLetterFolder = flgMinGW | 1,
		MinGWUnixSlash = flgMinGW | 2,
	}
}
