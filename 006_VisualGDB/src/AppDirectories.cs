using System;
using System.IO;

/// <summary>
/// Finds the CMake executable that builds and wizards use and, when the lookup mode allows,
/// installs the packaged CMake into the data directory.
/// </summary>
public static class AppDirectories
{
	/// <summary>
	/// The kind of build the CMake is for.
	/// </summary>
	public enum BuildTypeFlag
	{
		/// <summary>A plain CMake build: any CMake will do, including one found on PATH.</summary>
		Default = 0,
		/// <summary>The CMake project subsystem: it needs the packaged CMake with the debugging
		/// extensions, so a stock CMake on PATH is not taken.</summary>
		ProjectSubsystem = 1,
	}

	/// <summary>
	/// What happens when no CMake is found.
	/// </summary>
	public enum ArduinoToolIds
	{
		/// <summary>Installs the packaged CMake without asking.</summary>
		InstallIfMissing,
		/// <summary>Only looks; a missing tool gives null.</summary>
		LocateOnly,
		/// <summary>Asks the user first; a declined question gives null.</summary>
		MaySeekConfirmationFromUser,
	}

	/// <summary>
	/// Where the packaged CMake is installed.
	/// </summary>
	public static string PackagedCMakeDirectory => Path.Combine(HostHelpers.UnnormalizedDataDirectory, "CMake");

	/// <summary>
	/// Returns the full path of cmake.exe: the one set in the settings, else the packaged one, else
	/// (for a plain build) one on PATH. When none exists, mode decides whether the package is
	/// installed; after an install the settings point at it. A failed install gives null.
	/// </summary>
	public static string GetToolPath(BuildTypeFlag buildType, ArduinoToolIds mode)
	{
		var settings = HostHelpers.AppServices.AppSettings;
		string configured = settings.Common.Tools.CMakeLocation;
		if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
			return configured;

		string packaged = Path.Combine(PackagedCMakeDirectory, @"bin\cmake.exe");
		if (File.Exists(packaged))
			return packaged;

		if (buildType == BuildTypeFlag.Default)
		{
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
			{
				try
				{
					string candidate = Path.Combine(dir.Trim('"'), "cmake.exe");
					if (dir != "" && File.Exists(candidate))
						return candidate;
				}
				catch (ArgumentException)
				{
					// A PATH entry with characters that a path can't hold is skipped.
				}
			}
		}

		if (mode == ArduinoToolIds.LocateOnly)
			return null;
		if (mode == ArduinoToolIds.MaySeekConfirmationFromUser && !MessageDialogs.AskYesNo("CMake was not found. Download and install it now?"))
			return null;

		try
		{
			PackageDownloader.InstallPackage(PackageDownloader.AuxiliaryPackageType.cmake, PackagedCMakeDirectory);
		}
		catch
		{
			// A failed install removes the partly written directory.
			try { Directory.Delete(PackagedCMakeDirectory, true); }
			catch { }
			return null;
		}

		if (!File.Exists(packaged))
			return null;
		settings.Common.Tools.CMakeLocation = packaged;
		settings.Save();
		return packaged;
	}
}
