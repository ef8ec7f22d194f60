/*
 * Stores per-host settings in a file-backed cache keyed by host name, ignoring case. Store
 * rebuilds the dictionary from the loaded file, skipping entries without a host name, and Produce
 * snapshots it for saving. Edits go under syncRoot and bump the version. For an unknown host
 * GetSettings gives a copy of the defaults with the host name and "/tmp" filled in, stamped with
 * the current version.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

public class HostWideSettingsStore : FileBackedCache<HostWideSettingsStore.HostWideSettingsCollection>
{
	public const string DefaultTempDirectory = "/tmp";

	Dictionary<string, HostSettings> mSettings = new Dictionary<string, HostSettings>(StringComparer.InvariantCultureIgnoreCase);

	public HostWideSettingsStore() : base(@"SSHConnections\HostWideSettings.xml", false, true) { }

	public HostSettings GetSettings(string hostName)
	{
		if (hostName == null)
			return HostSettings.Default;
		int cgen = base.Version;
		lock (syncRoot)
		{
			HostSettings settings;
			if (!mSettings.TryGetValue(hostName, out settings))
			{
				settings = HostSettings.Default;
				// HostSettings is a struct, so these assignments change only the local copy and
				// not the shared Default.
				settings.HostName = hostName;
				settings.TemporaryDirectory = DefaultTempDirectory;
			}
			// The stamp records the cache version the copy was read at; XmlIgnore keeps it out of
			// the saved file.
			settings.SettingsGeneration = cgen;
			return settings;
		}
	}

	public void SetSettings(string hostName, HostSettings value)
	{
		if (mSettings.Count == 0)
			Refresh(); //make sure we did not wipe existing data when saving
		value.HostName = hostName;
		lock (syncRoot)
			mSettings[hostName] = value;
		IncrementVersion();
	}

	public List<HostSettings> GetAllSettings()
	{
		Refresh();
		lock (syncRoot)
			return new List<HostSettings>(mSettings.Values);
	}

	public void RemoveSettings(string hostname)
	{
		lock (syncRoot)
			mSettings.Remove(hostname);
		IncrementVersion();
	}

	protected override void Store(HostWideSettingsCollection list)
	{
		// A repeated host name, in any letter case, keeps the last entry.
		mSettings.Clear();
		if (list == null || list.Settings == null)
			return;
		foreach (HostSettings s in list.Settings)
			if (!string.IsNullOrEmpty(s.HostName))
				mSettings[s.HostName] = s;
	}

	protected override HostWideSettingsCollection Produce()
	{
		var result = new HostWideSettingsCollection();
		result.Settings = new List<HostSettings>(mSettings.Values);
		return result;
	}

	public struct HostSettings
	{
		/// <summary>
		/// Only the command-line limit of 4096 is set. HostName stays null, so Valid is false until
		/// a host is assigned.
		/// </summary>
		public static HostSettings Default = new HostSettings() { CommandLineLengthLimit = 4096 };
		public string HostName;
		public string TemporaryDirectory;
		public string DefaultSourceDirectory;
		public ModifiedEnvirionment Environment;

		public bool DisableX11;
		public bool SuppressEnvironmentChecks;
		public string ValgrindExecutable;
		public int CommandLineLengthLimit;
		public bool DisableDravidorSync;
		public string DravidorSyncExecutable;
		public bool DisableTarTimestamps;
		public int TimestampDelta;

		public bool IsShared;

		[XmlIgnore]
		public int SettingsGeneration;

		public bool Valid
		{
			get
			{
				return HostName != null;
			}
		}

		/// <summary>
		/// Compares every setting except HostName, IsShared and SettingsGeneration. Environment is
		/// compared by its ToString text, so two null environments count as equal.
		/// </summary>
		public bool IsEquivalentTo(HostSettings value)
		{
			if (TemporaryDirectory != value.TemporaryDirectory)
				return false;
			if (DefaultSourceDirectory != value.DefaultSourceDirectory)
				return false;
			if (DisableX11 != value.DisableX11)
				return false;
			if (SuppressEnvironmentChecks != value.SuppressEnvironmentChecks)
				return false;
			if (ValgrindExecutable != value.ValgrindExecutable)
				return false;
			if (CommandLineLengthLimit != value.CommandLineLengthLimit)
				return false;
			if (Environment?.ToString() != value.Environment?.ToString())
				return false;
			if (DisableDravidorSync != value.DisableDravidorSync)
				return false;
			if (DravidorSyncExecutable != value.DravidorSyncExecutable)
				return false;
			if (DisableTarTimestamps != value.DisableTarTimestamps)
				return false;
			if (TimestampDelta != value.TimestampDelta)
				return false;
			return true;
		}

	}

	public class HostWideSettingsCollection
	{
		public List<HostSettings> Settings;
	}
}
