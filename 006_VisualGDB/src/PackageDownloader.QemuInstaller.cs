using System;
using System.IO;
using Microsoft.Win32;

public static partial class PackageDownloader
{
	/// <summary>
	/// The installer of a tool that the tool checks of the wizards offer: its "Locate..." action
	/// lets the user pick the CMake executable by hand, which is then used instead of the
	/// packaged or PATH one.
	/// </summary>
	public class QemuInstaller
	{
		public static readonly QemuInstaller Instance = new QemuInstaller();

		QemuInstaller()
		{
		}

		/// <summary>
		/// Asks the user for cmake.exe and stores its path in the settings; cancelling the dialog
		/// cancels the action.
		/// </summary>
		public string LocateManually()
		{
			OpenFileDialog ofd = new OpenFileDialog() { Title = "Locate CMake", Filter = "CMake executable|cmake.exe" };
			if (ofd.ShowDialog() != true)
				throw new OperationCanceledException();
			if (!File.Exists(ofd.FileName))
				throw new FileNotFoundException("The selected file does not exist", ofd.FileName);
			var settings = HostHelpers.AppServices.AppSettings;
			settings.Common.Tools.CMakeLocation = ofd.FileName;
			settings.Save();
			return ofd.FileName;
		}
	}
}
