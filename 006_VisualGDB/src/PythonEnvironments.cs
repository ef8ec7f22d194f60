/*
 * Finds, downloads or lets the user pick a Python installation and stores its folder in the
 * application settings. It also builds proxy variables for Python child processes. EnsurePython
 * first uses the configured folder and offers to download Python 2.7 or 3 if that fails. It then
 * installs the mbed scripts when they are requested and missing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using ZalmeZa.Commands;
using VisualGDB.GUI.WPF;
using static VisualGDB.VisualGDBSettings;

/// <summary>
/// Helpers for python and mbed tools
/// </summary>
static class PythonEnvironments {
	/// <summary>
	/// Locate python based on the global settings
	/// </summary>
	public static PythonEnvironment GetConfiguredPython() {
		// The setting holds a folder, not the executable. An empty setting or a folder without
		// python.exe yields null.
		string location = HostHelpers.DefaultContext.AppSettings.Common.Tools.PythonLocation;
		if (string.IsNullOrEmpty(location))
			return null;
		string exe = Path.Combine(location, "python.exe");
		if(!File.Exists(exe))
			return null;
		return new PythonEnvironment(location);
	}

	/// <summary>
	/// Download python and make it the configured one
	/// </summary>
	public static PythonEnvironment InstallPython(PackageDownloader.AuxiliaryPackageType type) {
		// Python 2.7 goes to a Python27 folder and any other package type to Python3 under the
		// data directory. That folder then becomes the configured location.
		string extractTo = Path.Combine(HostHelpers.UnnormalizedDataDirectory, type == PackageDownloader.AuxiliaryPackageType.python27 ? "Python27" : "Python3");
		PackageDownloader.InstallPackage(type, extractTo);
		HostHelpers.DefaultContext.AppSettings.Common.Tools.PythonLocation = extractTo;
		HostHelpers.DefaultContext.AppSettings.Save();
		return new PythonEnvironment(extractTo);
	}

	[Flags]
	public enum PythonRequirements {
		None = 0,
		MbedScripts = 1,
	}

	/// <summary>
	/// Locate python and optionally offer to download it if it's missing
	/// </summary>
	public static PythonEnvironment EnsurePython(PythonRequirements requirements) {
		PythonEnvironment result = GetConfiguredPython();
		bool askedToDownload = false;
		if (result == null) {
			AdvancedMessageBox mb = new AdvancedMessageBox("Could not find a valid Python environment. Select an option to fix it:", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Warning, null,
				new AdvancedMessageBox.ButtonDescription { Name = "Download Python 2.7", Result = PackageDownloader.AuxiliaryPackageType.python27 },
				new AdvancedMessageBox.ButtonDescription { Name = "Download Python 3", Result = PackageDownloader.AuxiliaryPackageType.python3 },
				new AdvancedMessageBox.ButtonDescription { Name = "Cancel", IsCancel = true });
			HostHelpers.ShowWindowDialog(mb);
			switch (mb.PressedButtonResult) {
				// Matches only when the pressed button carries an AuxiliaryPackageType result.
				// Cancel sets no Result, so it falls to default and throws.
				case PackageDownloader.AuxiliaryPackageType type:
					result = InstallPython(type);
					askedToDownload = true;
					break;
				default:
					throw new OperationCanceledException();
			}
		}
		// A Python that was just downloaded skips the confirmation. Otherwise declining cancels
		// the whole call.
		if (((requirements & PythonRequirements.MbedScripts) != 0) && !MbedExtensions.IsMbedInstalled(result)) {
			if(!askedToDownload && !MessageDialogs.AskYesNo("The Python environment in '" + result.RootPath + "' is missing mbed scripts. Do you want to install them automatically?"))
				throw new OperationCanceledException();
			MbedExtensions.InstallMbedPackages(result);
		}
		return result;
	}

	/// <summary>
	/// Offer the user to locate python
	/// </summary>
	public static PythonEnvironment LocatePython() {
		OpenFileDialog ofd = new OpenFileDialog() { Title = "Locate Python", Filter = "Python Interpreter|python.exe" };
		if (ofd.ShowDialog() != true)
			throw new OperationCanceledException();
		// Only the folder of the chosen python.exe is stored, which is the format
		// GetConfiguredPython expects.
		HostHelpers.DefaultContext.AppSettings.Common.Tools.PythonLocation = Path.GetDirectoryName(ofd.FileName);
		HostHelpers.DefaultContext.AppSettings.Save();
		return new PythonEnvironment(HostHelpers.DefaultContext.AppSettings.Common.Tools.PythonLocation);
	}

	public static void ApplyProxySettings(ref ModifiedEnvirionment environment) {
		var otherSettings = HostHelpers.DefaultContext.AppSettings.Common.Other;
		// Nothing is added when no proxy is set or the export mode is None, and a null environment
		// then stays null.
		if (string.IsNullOrEmpty(otherSettings.Proxy) || otherSettings.ProxyVariable == ProxyExportMode.None)
			return;

		if (environment == null)
			environment = new ModifiedEnvirionment();
		string proxy = otherSettings.Proxy;
		if (!string.IsNullOrEmpty(otherSettings.ProxyUserName))
			proxy = otherSettings.ProxyUserName + ":" + otherSettings.ProxyPassword + "@" + proxy;
		// Both adds http_proxy and https_proxy with the same value.
		if (otherSettings.ProxyVariable == ProxyExportMode.Both || otherSettings.ProxyVariable == ProxyExportMode.HTTP)
			environment.Records.Add(new ModifiedEnvirionment.Record("http_proxy", proxy));
		if (otherSettings.ProxyVariable == ProxyExportMode.Both || otherSettings.ProxyVariable == ProxyExportMode.HTTPS)
			environment.Records.Add(new ModifiedEnvirionment.Record("https_proxy", proxy));
	}
}
