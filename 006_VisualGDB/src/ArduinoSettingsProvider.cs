using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// Loads and saves the global Arduino settings (ArduinoSettings.xml in the local data directory).
/// </summary>
public class ArduinoSettingsProvider
{
	static readonly object s_Lock = new object();
	static ArduinoSettings s_Settings;
	static ArduinoPackageManager s_PackageManager;

	static string SettingsFile => Path.Combine(HostHelpers.LocalDataDirectory, "ArduinoSettings.xml");

	/// <summary>
	/// Reads the file on the first call and keeps the result; a missing or unreadable file gives
	/// default settings.
	/// </summary>
	public static ArduinoSettings GetGlobalSettings()
	{
		lock (s_Lock)
		{
			if (s_Settings == null)
			{
				try
				{
					if (File.Exists(SettingsFile))
						s_Settings = XmlTools.LoadObject<ArduinoSettings>(SettingsFile);
				}
				catch (InvalidOperationException)
				{
					// A file that does not deserialize is treated as absent.
				}
				catch (IOException)
				{
				}
				if (s_Settings == null)
					s_Settings = new ArduinoSettings();
			}
			return s_Settings;
		}
	}

	/// <summary>
	/// The command-line arguments that pass the global library folders to the Arduino builder
	/// ("-libraries" and the folder, for each folder that exists); none when
	/// <paramref name="ignoreNormalLibraryDirectories"/> is set.
	/// </summary>
	public IEnumerable<string> ExpandRelevantLibraryDirectories(VariableManager resolver, bool ignoreNormalLibraryDirectories)
	{
		if (ignoreNormalLibraryDirectories)
			return new string[0];
		return EnumerateDirectoriesForCommandLine(resolver, "-libraries", GetGlobalSettings().LibraryDirectories, null);
	}

	/// <summary>
	/// The option followed by the folder, for each of <paramref name="directories"/> after macro
	/// expansion; empty entries, folders that don't exist and folders the filter rejects are left
	/// out.
	/// </summary>
	public static IEnumerable<string> EnumerateDirectoriesForCommandLine(VariableManager resolver, string option, IEnumerable<string> directories, Func<string, bool> filter)
	{
		var result = new List<string>();
		if (directories == null)
			return result;
		foreach (string dir in directories)
		{
			string expanded = resolver != null ? resolver.ExpandMacros(dir) : dir;
			if (string.IsNullOrEmpty(expanded) || !Directory.Exists(expanded))
				continue;
			if (filter != null && !filter(expanded))
				continue;
			result.Add(option);
			result.Add(expanded);
		}
		return result;
	}

	/// <summary>
	/// The packages installed in the folders the global settings name; made on first use and made
	/// again after the settings are saved.
	/// </summary>
	internal static ArduinoPackageManager PackageManager
	{
		get
		{
			var settings = GetGlobalSettings();
			lock (s_Lock)
			{
				if (s_PackageManager == null)
					s_PackageManager = new ArduinoPackageManager(settings);
				return s_PackageManager;
			}
		}
	}

	/// <summary>
	/// Lets the user edit the global Arduino settings (IDE folder, package index sources) in the
	/// settings window; the window edits a copy, which is saved only when the user clicks OK.
	/// </summary>
	public static void ConfigureTools()
	{
		var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ArduinoSettings));
		ArduinoSettings copy;
		using (var stream = new MemoryStream())
		{
			serializer.Serialize(stream, GetGlobalSettings());
			stream.Position = 0;
			copy = (ArduinoSettings)serializer.Deserialize(stream);
		}

		var window = new VisualGDB.Common_GUI.WPF.ArduinoSettingsWindow(copy);
		if (HostHelpers.ShowWindowDialog(window) == true)
			Save(window.Settings);
	}

	/// <summary>
	/// Writes settings to the file; later GetGlobalSettings calls return them.
	/// </summary>
	public static void Save(ArduinoSettings settings)
	{
		if (settings == null)
			throw new ArgumentNullException(nameof(settings));
		lock (s_Lock)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
			XmlTools.SaveObject(settings, SettingsFile);
			s_Settings = settings;
			s_PackageManager = null;
		}
	}
}
