/*
 * Lets an editor change one host's settings and tracks whether anything has changed. Each property
 * setter writes through to the wrapped HostSettings only when the value differs. It then calls
 * Changed, which sets Usaved and raises PropertyChanged for the property and for Usaved. The
 * Settings property exposes the wrapped object with those edits applied.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// One host's settings as the host manager edits them: the editor binds to its properties, and
/// every change is kept here (Usaved set) until the form writes the settings back to the store.
/// </summary>
public class HostSettingsWrapper : INotifyPropertyChanged
{
	/// <summary>
	/// Every setter below writes into this object, and Settings returns it.
	/// </summary>
	HostWideSettingsStore.HostSettings _Settings;

	public HostSettingsWrapper(HostWideSettingsStore.HostSettings settings)
	{
		_Settings = settings;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>The settings with the edits made so far.</summary>
	public HostWideSettingsStore.HostSettings Settings => _Settings;

	/// <summary>True once any setting has been changed and not yet saved.</summary>
	public bool Usaved { get; private set; }

	/// <summary>
	/// Read-only and never marks the wrapper as changed.
	/// </summary>
	public string HostName => _Settings.HostName;

	public string TemporaryDirectory
	{
		get => _Settings.TemporaryDirectory;
		// Assigning the current value again neither marks the settings unsaved nor raises any
		// event.
		set { if (_Settings.TemporaryDirectory != value) { _Settings.TemporaryDirectory = value; Changed(); } }
	}

	public string DefaultSourceDirectory
	{
		get => _Settings.DefaultSourceDirectory;
		set { if (_Settings.DefaultSourceDirectory != value) { _Settings.DefaultSourceDirectory = value; Changed(); } }
	}

	public bool DisableX11
	{
		get => _Settings.DisableX11;
		set { if (_Settings.DisableX11 != value) { _Settings.DisableX11 = value; Changed(); } }
	}

	public bool SuppressEnvironmentChecks
	{
		get => _Settings.SuppressEnvironmentChecks;
		set { if (_Settings.SuppressEnvironmentChecks != value) { _Settings.SuppressEnvironmentChecks = value; Changed(); } }
	}

	public string ValgrindExecutable
	{
		get => _Settings.ValgrindExecutable;
		set { if (_Settings.ValgrindExecutable != value) { _Settings.ValgrindExecutable = value; Changed(); } }
	}

	public int CommandLineLengthLimit
	{
		get => _Settings.CommandLineLengthLimit;
		set { if (_Settings.CommandLineLengthLimit != value) { _Settings.CommandLineLengthLimit = value; Changed(); } }
	}

	public bool DisableDravidorSync
	{
		get => _Settings.DisableDravidorSync;
		set { if (_Settings.DisableDravidorSync != value) { _Settings.DisableDravidorSync = value; Changed(); } }
	}

	public string DravidorSyncExecutable
	{
		get => _Settings.DravidorSyncExecutable;
		set { if (_Settings.DravidorSyncExecutable != value) { _Settings.DravidorSyncExecutable = value; Changed(); } }
	}

	public bool DisableTarTimestamps
	{
		get => _Settings.DisableTarTimestamps;
		set { if (_Settings.DisableTarTimestamps != value) { _Settings.DisableTarTimestamps = value; Changed(); } }
	}

	public int TimestampDelta
	{
		get => _Settings.TimestampDelta;
		set { if (_Settings.TimestampDelta != value) { _Settings.TimestampDelta = value; Changed(); } }
	}

	public bool IsShared
	{
		get => _Settings.IsShared;
		set { if (_Settings.IsShared != value) { _Settings.IsShared = value; Changed(); } }
	}

	/// <summary>
	/// CallerMemberName fills in the calling property's name. For example, setting TimestampDelta
	/// to a new value raises "TimestampDelta" and then "Usaved".
	/// </summary>
	void Changed([CallerMemberName] string property = null)
	{
		// Nothing in this class ever sets Usaved back to false.
		Usaved = true;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		// Raised on every change, even when Usaved was already true.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Usaved)));
	}

	/// <summary>
	/// Shows the wrapper as its host name wherever it is turned into text.
	/// </summary>
	public override string ToString() => HostName;
}
