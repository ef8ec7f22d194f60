/*
 * Holds the team-wide shared settings, written and read with XmlSerializer: SSH connections with
 * passwords, connection aliases, per-host toolchains, package IDs, quick-debug presets and
 * template directories. TeamSettingsState records whether sharing is on, where it lives,
 * timestamps and which shared packages were installed. SharedSSHConnectionSettings checks whether
 * a local connection matches a shared one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.Backend.TeamSettings
{
	public class TeamSettingsState
	{
		public bool Enabled;
		public string Location;
		public DateTime Timestamp;
		/// <summary>
		/// XmlIgnore keeps StateTimestamp out of the serialized XML, so only Timestamp survives a
		/// save and load.
		/// </summary>
		[XmlIgnore]
		public DateTime StateTimestamp;

		public List<SharedPackageID> InstalledSharedPackages = new List<SharedPackageID>();
	}
	public class SharedHostSettings
	{
		public string HostName;
		public HostWideSettingsStore.HostSettings? RelatedSettings;

		public List<CustomToolchain> Toolchains = new List<CustomToolchain>();
	}

	public struct SharedPackageID
	{
		public string ID;
		public string Version;

		public SharedPackageID(string packageID, string packageVersion)
		{
			ID = packageID;
			Version = packageVersion;
		}
	}

	public class GlobalTeamSettings
	{
		public string ProjectTemplateDirectory, CustomActionTemplateDirectory;
	}

	public class VisualGDBTeamSettings
	{
		public List<SharedSSHConnectionSettings> SharedConnections = new List<SharedSSHConnectionSettings>();
		public List<ConnectionAliasStore.AliasRecord> SharedAliases = new List<ConnectionAliasStore.AliasRecord>();
		public List<SharedHostSettings> SharedHostSettings = new List<SharedHostSettings>();
		public List<SharedPackageID> SharedPackages = new List<SharedPackageID>();
		public List<VisualGDB.Add_In.QuickDebugPreset> SharedQuickDebugPresets = new List<VisualGDB.Add_In.QuickDebugPreset>();

		public GlobalTeamSettings SharedGlobalSettings = new GlobalTeamSettings();

		public class SharedSSHConnectionSettings
		{
			public VisualTTY.SSHConnectionSettings Settings;
			public byte[] Password;

			public bool IsCompatibleConnection(VisualTTY.SSHConnectionSettings settings)
			{
				// Only host name and user name are compared; other connection settings may differ.
				return settings.HostName == Settings.HostName && settings.UserName == Settings.UserName;
			}

			public bool HasEquivalentSettings(VisualTTY.SSHConnectionSettings matchingConn)
			{
				// Every setting except the password must match first.
				if (!matchingConn.IsEquivalentToExceptPassword(Settings))
					return false;

				// A shared entry with no password accepts any local password.
				if(Password != null)
				{
					string matchingPassword = null;
					try
					{
						if (matchingConn.EncryptedSavedPassword != null)
							matchingPassword = PasswordProtector.DecryptPassword(matchingConn.EncryptedSavedPassword, "com.dravidor.smartty.passwords");
					}
					catch { }

					// The shared password is stored as UTF-8 bytes and compared as text.
					if (matchingPassword != Encoding.UTF8.GetString(Password))
						return false;
				}

				return true;
			}
		}
	}
}
