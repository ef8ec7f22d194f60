using System;
using System.IO;
using Microsoft.Win32;

public static partial class PackageDownloader
{
	/// <summary>
	/// Finds the QEMU executables (in a folder the user chose, else the packaged copy under the
	/// data directory) and installs the packaged QEMU.
	/// </summary>
	public class QemuInstaller
	{
		public static readonly QemuInstaller Instance = new QemuInstaller();

		/// <summary>The emulator that runs the virtual machines; qemu-img sits in the same folder.</summary>
		public const string MainExecutable = "qemu-system-x86_64.exe";

		const string ToolDirectoryValueName = @"QemuDirectory";

		QemuInstaller()
		{
		}

		/// <summary>The name the tool shows under in lists and messages.</summary>
		public string PlatformName => "QEMU";

		/// <summary>Where the packaged QEMU is installed.</summary>
		public string PackagedDirectory => Path.Combine(HostHelpers.UnnormalizedDataDirectory, "QEMU");

		/// <summary>
		/// The folder the user chose for QEMU, kept in the product's settings key; null when none
		/// was chosen. Setting null or "" goes back to the packaged copy.
		/// </summary>
		public string CustomDirectory
		{
			get
			{
				using (RegistryKey key = HostHelpers.OpenLegacySettingsKey())
					return key?.GetValue(ToolDirectoryValueName) as string;
			}
			set
			{
				using (RegistryKey key = HostHelpers.OpenLegacySettingsKey())
				{
					if (key == null)
						return;
					if (string.IsNullOrEmpty(value))
						key.DeleteValue(ToolDirectoryValueName, false);
					else
						key.SetValue(ToolDirectoryValueName, value);
				}
			}
		}

		/// <summary>
		/// The full path of the QEMU emulator: the one in the chosen folder, else the packaged one.
		/// When neither exists, mode decides whether the package is installed (asking first for
		/// MaySeekConfirmationFromUser); a declined question, LocateOnly or a failed install give null.
		/// </summary>
		public string GetToolPath(AppDirectories.ArduinoToolIds mode)
		{
			string custom = CustomDirectory;
			if (!string.IsNullOrEmpty(custom) && File.Exists(Path.Combine(custom, MainExecutable)))
				return Path.Combine(custom, MainExecutable);

			string packaged = Path.Combine(PackagedDirectory, MainExecutable);
			if (File.Exists(packaged))
				return packaged;

			if (mode == AppDirectories.ArduinoToolIds.LocateOnly)
				return null;
			if (mode == AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser && !MessageDialogs.AskYesNo(PlatformName + " was not found. Download and install it now?"))
				return null;

			try
			{
				Install(null);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
				return null;
			}

			return File.Exists(packaged) ? packaged : null;
		}

		/// <summary>
		/// Downloads the packaged QEMU into PackagedDirectory (the owner, the window the install was
		/// started from, may be null: the download shows its own progress). A failed install
		/// removes the partly written folder and throws.
		/// </summary>
		public void Install(System.Windows.Window owner)
		{
			try
			{
				InstallPackage(AuxiliaryPackageType.qemu, PackagedDirectory);
			}
			catch
			{
				try { DeleteDirectory(PackagedDirectory); }
				catch { }
				throw;
			}
		}

		/// <summary>
		/// Offers to install QEMU when it is not found; an installed QEMU is only reported.
		/// </summary>
		public void ShowSetupWindow(System.Windows.Window owner)
		{
			string existing = GetToolPath(AppDirectories.ArduinoToolIds.LocateOnly);
			if (existing != null)
			{
				MessageDialogs.ShowInfo(PlatformName + " is already installed in " + Path.GetDirectoryName(existing));
				return;
			}

			if (MessageDialogs.AskYesNo(PlatformName + " is not installed. Download and install it now?"))
				Install(owner);
		}
	}
}
