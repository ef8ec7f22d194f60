using System;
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
		}
	}
}
