using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Android.Frameworks;

/// <summary>
/// The folder of installed Android frameworks: each framework lives in a subfolder named after
/// its unique ID, described by the AndroidFramework.xml file there.
/// </summary>
public class FrameworkRepository
{
	public const string FrameworkFileName = "AndroidFramework.xml";

	/// <summary>
	/// The framework folder; null or empty when none is configured.
	/// </summary>
	public readonly string RootDirectory;

	/// <summary>
	/// Takes the given folder, or the one configured in the Android settings when it is null.
	/// </summary>
	public FrameworkRepository(string rootDirectory)
	{
		RootDirectory = rootDirectory ?? HostHelpers.AppServices.AppSettings.Android.Integration.FrameworksDir;
	}

	/// <summary>
	/// The folder that framework packages are downloaded into.
	/// </summary>
	public string FrameworkDataDir => RootDirectory;

	/// <summary>
	/// Every framework whose description can be read; a subfolder without a readable description
	/// is skipped. No frameworks when the folder is not configured or does not exist.
	/// </summary>
	public AndroidFramework[] GetFrameworks()
	{
		if (string.IsNullOrEmpty(RootDirectory) || !Directory.Exists(RootDirectory))
			return new AndroidFramework[0];

		var result = new List<AndroidFramework>();
		foreach (var dir in Directory.GetDirectories(RootDirectory))
		{
			var framework = LoadFramework(Path.Combine(dir, FrameworkFileName));
			if (framework != null)
				result.Add(framework);
		}
		return result.OrderBy(f => f.Name ?? f.UniqueID, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>
	/// The framework with the given ID, or null when it is not installed or cannot be read.
	/// </summary>
	public AndroidFramework TryGetFramework(string uniqueID)
	{
		if (string.IsNullOrEmpty(uniqueID) || string.IsNullOrEmpty(RootDirectory))
			return null;
		var framework = LoadFramework(Path.Combine(GetFrameworkInstallationDirectory(uniqueID), FrameworkFileName));
		if (framework != null)
			return framework;
		return GetFrameworks().FirstOrDefault(f => string.Equals(f.UniqueID, uniqueID, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The folder a framework with the given ID is installed into. The ID must name a single
	/// folder directly inside the repository.
	/// </summary>
	public string GetFrameworkInstallationDirectory(string uniqueID)
	{
		if (string.IsNullOrEmpty(RootDirectory))
			throw new Exception("The Android framework directory is not defined");
		if (string.IsNullOrEmpty(uniqueID) || uniqueID.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || uniqueID == "." || uniqueID == "..")
			throw new ArgumentException("Invalid framework ID: " + uniqueID);
		return Path.Combine(RootDirectory, uniqueID);
	}

	/// <summary>
	/// Writes the framework's description into its installation folder, replacing an older one
	/// with the same ID.
	/// </summary>
	public void AddFramework(AndroidFramework framework)
	{
		if (framework == null)
			throw new ArgumentNullException(nameof(framework));
		string dir = GetFrameworkInstallationDirectory(framework.UniqueID);
		Directory.CreateDirectory(dir);
		string file = Path.Combine(dir, FrameworkFileName);
		XmlTools.SaveObject(framework, file);
		framework.XMLFilePath = file;
	}

	static AndroidFramework LoadFramework(string file)
	{
		if (!File.Exists(file))
			return null;
		try
		{
			var framework = XmlTools.LoadObject<AndroidFramework>(file);
			if (framework != null)
				framework.XMLFilePath = file;
			return framework;
		}
		catch
		{
			return null;
		}
	}
}
