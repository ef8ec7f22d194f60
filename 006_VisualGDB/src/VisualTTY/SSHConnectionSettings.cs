using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BSPEngine;
using ManagedLibSSH2;

namespace VisualTTY
{
	/// <summary>
	/// A saved SSH connection: the host, the user, how they sign in and the session options. Each
	/// connection is one XML file (FileName) in the connection store's folder.
	/// </summary>
	public class SSHConnectionSettings
	{
		public string HostName;
		public string UserName;
		public AuthType AuthenticationType;
		public PublicKeyType KeyType;
		public string ExplicitKeyFile;
		/// <summary>The password as PasswordProtector encrypts it; null when none is saved.</summary>
		public byte[] EncryptedSavedPassword;

		public string ConnectionAlias;
		public string Icon;
		/// <summary>A Windows file time of the last successful connection.</summary>
		public long LastConnectionTime;
		public bool SuppressAutoProbing;

		public bool EnableCompression;
		public bool EmulateSCPWithCat;
		public bool EnableOnTheFlyTAR = true;
		public bool BypassHostKeyCheck;
		/// <summary>Seconds between keep-alive messages; 0 sends none.</summary>
		public int KeepaliveInterval;

		/// <summary>An HTTP CONNECT proxy; ProxyAuth is "user:password" or null.</summary>
		public string ProxyServer;
		public int ProxyPort;
		public string ProxyAuth;

		[XmlIgnore]
		public string FileName;
		/// <summary>True for a connection that comes from the team settings rather than from this user.</summary>
		[XmlIgnore]
		public bool IsShared;
		/// <summary>Shown after "user@host" (for example " (unavailable)"); never saved.</summary>
		[XmlIgnore]
		public string UserVisibleSuffix;

		public bool NeedsKeepalive => KeepaliveInterval > 0;

		public override string ToString() => UserName + "@" + HostName + UserVisibleSuffix;

		/// <summary>A copy that shares nothing with this one (the saved password included).</summary>
		public SSHConnectionSettings CloneSlow()
		{
			var copy = Clone();
			copy.EncryptedSavedPassword = EncryptedSavedPassword?.ToArray();
			return copy;
		}

		public SSHConnectionSettings Clone() => (SSHConnectionSettings)MemberwiseClone();

		/// <summary>Writes the settings to FileName; settings that have no file yet cannot be saved.</summary>
		public void Save()
		{
			if (string.IsNullOrEmpty(FileName))
				throw new InvalidOperationException("The connection " + this + " has no settings file");
			Directory.CreateDirectory(Path.GetDirectoryName(FileName));
			XmlTools.SaveObject(this, FileName);
		}

		/// <summary>
		/// True when both reach the same host as the same user in the same way, whatever password
		/// either has saved and whatever the connection is called or how it is shown.
		/// </summary>
		public bool IsEquivalentToExceptPassword(SSHConnectionSettings other)
		{
			if (other == null)
				return false;
			return HostName == other.HostName && UserName == other.UserName && AuthenticationType == other.AuthenticationType && KeyType == other.KeyType
				&& ExplicitKeyFile == other.ExplicitKeyFile && EnableCompression == other.EnableCompression && EmulateSCPWithCat == other.EmulateSCPWithCat
				&& EnableOnTheFlyTAR == other.EnableOnTheFlyTAR && BypassHostKeyCheck == other.BypassHostKeyCheck && KeepaliveInterval == other.KeepaliveInterval
				&& ProxyServer == other.ProxyServer && ProxyPort == other.ProxyPort && ProxyAuth == other.ProxyAuth;
		}
	}
}
