using System;
using System.IO;
using Microsoft.Win32;

public static partial class PackageDownloader
{
	/// <summary>
	/// A tool that the add-in can download from the package catalog (QEMU is Instance): its main
	/// executable is looked up in a folder the user chose, else in the packaged copy under the
	/// data directory, and the packaged copy is installed on request.
	/// </summary>
	public class QemuInstaller
	{
		/// <summary>QEMU, which runs the virtual machines; qemu-img sits beside its emulator.</summary>
		public static readonly QemuInstaller Instance = new QemuInstaller("QEMU", AuxiliaryPackageType.qemu, "qemu-system-x86_64.exe", "QemuDirectory");

		/// <summary>The Arduino command-line builder (its -compile mode builds the sketches of Arduino projects).</summary>
		public static readonly QemuInstaller ArduinoCli = new QemuInstaller("Arduino tools", AuxiliaryPackageType.arduino, "arduino-builder.exe", "ArduinoToolsDirectory");

		readonly AuxiliaryPackageType _Package;
		readonly string _DirectoryValueName;

		/// <param name="platformName">The name the tool shows under in lists and messages.</param>
		/// <param name="package">The catalog package of the tool.</param>
		/// <param name="mainExecutable">The file that tells that the tool is in a folder.</param>
		/// <param name="directoryValueName">The settings value that keeps the folder the user chose.</param>
		public QemuInstaller(string platformName, AuxiliaryPackageType package, string mainExecutable, string directoryValueName)
		{
			PlatformName = platformName;
			_Package = package;
			MainExecutable = mainExecutable;
			_DirectoryValueName = directoryValueName;
		}

		/// <summary>The folders that tools are installed to when the user picks none.</summary>
		public static class InstallLocations
		{
			/// <summary>The X server (XMing): a folder of its own under the 32-bit program files.</summary>
			public static string n
			{
				get
				{
					string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
					if (string.IsNullOrEmpty(programs))
						programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
					return Path.Combine(programs, "Xming");
				}
			}
		}

		public string PlatformName { get; }

		public string MainExecutable { get; }

		/// <summary>Where the packaged copy is installed.</summary>
		public string PackagedDirectory => Path.Combine(HostHelpers.UnnormalizedDataDirectory, _Package.ToString());

		/// <summary>
		/// The folder the user chose for the tool, kept in the product's settings key; null when
		/// none was chosen. Setting null or "" goes back to the packaged copy.
		/// </summary>
		public string CustomDirectory
		{
			get
			{
				using (RegistryKey key = HostHelpers.OpenLegacySettingsKey())
					return key?.GetValue(_DirectoryValueName) as string;
			}
			set
			{
				using (RegistryKey key = HostHelpers.OpenLegacySettingsKey())
				{
					if (key == null)
						return;
					if (string.IsNullOrEmpty(value))
						key.DeleteValue(_DirectoryValueName, false);
					else
						key.SetValue(_DirectoryValueName, value);
				}
			}
		}

		/// <summary>The main executable in the chosen folder, else the packaged one; false when neither exists.</summary>
		public bool TryGetPath(out string path)
		{
			string custom = CustomDirectory;
			path = string.IsNullOrEmpty(custom) ? null : Path.Combine(custom, MainExecutable);
			if (path != null && File.Exists(path))
				return true;
			path = Path.Combine(PackagedDirectory, MainExecutable);
			if (File.Exists(path))
				return true;
			path = null;
			return false;
		}

		/// <summary>
		/// The full path of the main executable (see TryGetPath). When the tool is missing, mode
		/// decides whether the package is installed (asking first for MaySeekConfirmationFromUser);
		/// a declined question, LocateOnly or a failed install give null.
		/// </summary>
		public string GetToolPath(AppDirectories.ArduinoToolIds mode)
		{
			if (TryGetPath(out var path))
				return path;

			if (mode == AppDirectories.ArduinoToolIds.LocateOnly)
				return null;
			if (mode == AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser && !MessageDialogs.AskYesNo(PlatformName + " was not found. Download and install it now?"))
				return null;

			try
			{
				return Install(null);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
				return null;
			}
		}

		/// <summary>
		/// Downloads the packaged tool into PackagedDirectory and returns the path of its main
		/// executable (null when the package does not hold it). The owner, the window the install
		/// was started from, may be null: the download shows its own progress. A failed install
		/// removes the partly written folder and throws.
		/// </summary>
		public string Install(System.Windows.Window owner)
		{
			try
			{
				InstallPackage(_Package, PackagedDirectory);
			}
			catch
			{
				try { DeleteDirectory(PackagedDirectory); }
				catch { }
				throw;
			}

			string path = Path.Combine(PackagedDirectory, MainExecutable);
			return File.Exists(path) ? path : null;
		}

		/// <summary>
		/// Offers to install the tool when it is not found; an installed tool is only reported.
		/// </summary>
		public void ShowSetupWindow(System.Windows.Window owner)
		{
			if (TryGetPath(out var existing))
			{
				MessageDialogs.ShowInfo(PlatformName + " is already installed in " + Path.GetDirectoryName(existing));
				return;
			}

			if (MessageDialogs.AskYesNo(PlatformName + " is not installed. Download and install it now?"))
				Install(owner);
		}

		/// <summary>
		/// Lets the user pick the main executable by hand ("Locate..." of the tool checks); its
		/// folder becomes the chosen folder. Cancelling the dialog cancels the action.
		/// </summary>
		public string LocateManually()
		{
			OpenFileDialog ofd = new OpenFileDialog() { Title = "Locate " + PlatformName, Filter = PlatformName + "|" + MainExecutable };
			if (ofd.ShowDialog() != true)
				throw new OperationCanceledException();
			if (!File.Exists(ofd.FileName))
				throw new FileNotFoundException("The selected file does not exist", ofd.FileName);
			CustomDirectory = Path.GetDirectoryName(ofd.FileName);
			return ofd.FileName;
		}
	}
}
