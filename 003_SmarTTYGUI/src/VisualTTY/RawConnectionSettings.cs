using System;
using System.IO;
using System.Xml.Serialization;
using BSPEngine;
using VisualTTY.DeviceTerminal;

namespace VisualTTY
{
	/// <summary>
	/// A saved raw terminal connection (serial port or telnet): the device terminal settings and
	/// the icon shown for it. Each one is an XML file (FileName) in the connection store's folder.
	/// </summary>
	public class RawConnectionSettings
	{
		public DeviceTerminalSettings Settings;
		public string Icon;

		[XmlIgnore]
		public string FileName;

		/// <summary>Writes the settings to FileName; settings that have no file yet cannot be saved.</summary>
		public void Save()
		{
			if (string.IsNullOrEmpty(FileName))
				throw new InvalidOperationException("The terminal connection has no settings file");
			Directory.CreateDirectory(Path.GetDirectoryName(FileName));
			XmlTools.SaveObject(this, FileName);
		}

		/// <summary>Records now as the last time the connection was used, and saves that when the settings have a file.</summary>
		public void UpdateLastUsedTime()
		{
			if (Settings == null)
				return;
			Settings.LastConnectionTime = DateTime.Now.ToFileTime();
			if (!string.IsNullOrEmpty(FileName))
				Save();
		}
	}
}
