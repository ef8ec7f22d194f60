using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualTTY;

/// <summary>
/// The saved SSH connections: one XML file a connection, named user@host.xml, in one folder. The
/// folder is read once; changes made through the store are written at once.
/// </summary>
public class ConnectionStore
{
	readonly string _Directory;
	List<SSHConnectionSettings> _Hosts;

	public ConnectionStore(string directory)
	{
		_Directory = directory;
	}

	public IEnumerable<SSHConnectionSettings> Hosts
	{
		get
		{
			lock (this)
				return Load().ToArray();
		}
	}

	List<SSHConnectionSettings> Load()
	{
		if (_Hosts != null)
			return _Hosts;
		_Hosts = new List<SSHConnectionSettings>();
		if (Directory.Exists(_Directory))
			foreach (var file in Directory.GetFiles(_Directory, "*.xml"))
			{
				try
				{
					var settings = XmlTools.LoadObject<SSHConnectionSettings>(file);
					settings.FileName = file;
					_Hosts.Add(settings);
				}
				catch
				{
					// A file that does not read as a connection is no connection.
				}
			}
		return _Hosts;
	}

	static bool Matches(SSHConnectionSettings settings, string hostName, string userName)
	{
		return StringComparer.InvariantCultureIgnoreCase.Equals(settings.HostName, hostName) && settings.UserName == userName;
	}

	/// <summary>The saved connection to hostName (any letter case) as userName, or null.</summary>
	public SSHConnectionSettings FindSettings(string hostName, string userName)
	{
		lock (this)
			return Load().FirstOrDefault(s => Matches(s, hostName, userName));
	}

	/// <summary>Every saved connection to hostName, one per user; empty when there is none.</summary>
	public List<SSHConnectionSettings> GetSettingsForHost(string hostName)
	{
		lock (this)
			return Load().Where(s => StringComparer.InvariantCultureIgnoreCase.Equals(s.HostName, hostName)).ToList();
	}

	/// <summary>
	/// Saves the settings in place of the saved connection for the same user and host (or the same
	/// file), or as a new connection. log, when given, hears where they went.
	/// </summary>
	public void UpdateHost(SSHConnectionSettings settings, Action<string> log)
	{
		lock (this)
		{
			var hosts = Load();
			var old = hosts.FirstOrDefault(s => (settings.FileName != null && s.FileName == settings.FileName) || Matches(s, settings.HostName, settings.UserName));
			if (old != null)
				hosts.Remove(old);
			settings.FileName = old?.FileName ?? Path.Combine(_Directory, MakeFileName(settings));
			settings.Save();
			hosts.Add(settings);
			log?.Invoke("Saved the SSH connection " + settings + " to " + settings.FileName);
		}
	}

	public void AddOrEditConnection(SSHConnectionSettings settings, Action<string> log) => UpdateHost(settings, log);

	/// <summary>Forgets the connection and deletes its file.</summary>
	public void RemoveHost(SSHConnectionSettings settings)
	{
		lock (this)
		{
			Load().RemoveAll(s => s == settings || (settings.FileName != null && s.FileName == settings.FileName));
			if (settings.FileName != null && File.Exists(settings.FileName))
				File.Delete(settings.FileName);
		}
	}

	static string MakeFileName(SSHConnectionSettings settings)
	{
		string name = settings.UserName + "@" + settings.HostName;
		foreach (char c in Path.GetInvalidFileNameChars())
			name = name.Replace(c, '_');
		return name + ".xml";
	}
}
