using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualTTY.DeviceTerminal;

namespace VisualTTY
{
	/// <summary>
	/// The terminal program's saved connections: SSH connections (one XML file each, kept by a
	/// ConnectionStore) and raw serial and telnet connections (one XML file each in a folder of
	/// their own).
	/// </summary>
	public class ConnectionManager
	{
		readonly string _Directory;
		readonly ConnectionStore _SSHConnections;

		/// <param name="directory">The folder of the saved connections; null for the user's own.</param>
		public ConnectionManager(string directory)
		{
			_Directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RemoteTerminal");
			_SSHConnections = new ConnectionStore(Path.Combine(_Directory, "Connections"));
		}

		string TerminalDirectory => Path.Combine(_Directory, "TerminalConnections");

		/// <summary>The saved SSH connections.</summary>
		public IEnumerable<SSHConnectionSettings> RestoreUserConnections() => _SSHConnections.Hosts;

		/// <summary>The saved raw connections; files that do not read as one are skipped.</summary>
		public IEnumerable<RawConnectionSettings> RestoreUserTerminalConnections()
		{
			var result = new List<RawConnectionSettings>();
			if (!Directory.Exists(TerminalDirectory))
				return result;
			foreach (var file in Directory.GetFiles(TerminalDirectory, "*.xml"))
			{
				try
				{
					var settings = XmlTools.LoadObject<RawConnectionSettings>(file);
					if (settings?.Settings == null)
						continue;
					settings.FileName = file;
					result.Add(settings);
				}
				catch
				{
					// A file that does not read as a connection is no connection.
				}
			}
			return result;
		}

		/// <summary>Saves the SSH connection in place of the saved one for the same user and host, or as a new one.</summary>
		public void SaveConnectionSettings(SSHConnectionSettings settings, Action<string> log)
		{
			_SSHConnections.UpdateHost(settings, log);
		}

		/// <summary>Forgets the SSH connection and deletes its file.</summary>
		public void MarkConnectionAsDeleted(SSHConnectionSettings settings)
		{
			_SSHConnections.RemoveHost(settings);
		}

		/// <summary>
		/// Saves the raw connection. Settings without a file go to the file of their port (serial)
		/// or host and port (telnet), replacing what was saved for that connection before.
		/// </summary>
		public void SaveTerminalSettings(RawConnectionSettings settings)
		{
			if (settings?.Settings == null)
				throw new ArgumentNullException(nameof(settings));
			if (string.IsNullOrEmpty(settings.FileName))
			{
				string name = MakeFileName(settings.Settings);
				var existing = Path.Combine(TerminalDirectory, name);
				// An icon chosen for the connection before is kept when the settings are saved anew.
				if (settings.Icon == null && File.Exists(existing))
				{
					try
					{
						settings.Icon = XmlTools.LoadObject<RawConnectionSettings>(existing)?.Icon;
					}
					catch
					{
					}
				}
				settings.FileName = existing;
			}
			settings.Save();
		}

		/// <summary>Deletes the raw connection's file.</summary>
		public void MarkRawConnectionAsDeleted(RawConnectionSettings settings)
		{
			if (!string.IsNullOrEmpty(settings?.FileName) && File.Exists(settings.FileName))
				File.Delete(settings.FileName);
		}

		static string MakeFileName(DeviceTerminalSettings settings)
		{
			string name;
			if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial serial)
				name = "serial_" + (serial.ComPortName ?? serial.DeviceDescription ?? "port");
			else if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp tcp)
				name = "telnet_" + tcp.Host + "_" + tcp.Port;
			else
				name = "terminal_" + Guid.NewGuid().ToString("N");
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			return name + ".xml";
		}
	}
}
