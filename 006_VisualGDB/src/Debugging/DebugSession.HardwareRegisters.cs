using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded;

/// <summary>
/// The session's hardware registers: the register definition the project or the user chose, a
/// register watcher over gdb, and the per-user preferences the register window keeps.
/// </summary>
public partial class DebugSession
{
	RegisterCatalog _MCURegisters;
	bool _MCURegistersLoaded;

	/// <summary>
	/// The registers of the device: the user's register definition file if one was imported, else
	/// the project's MCU definition, plus the auxiliary definitions; null when there is none or it
	/// does not load.
	/// </summary>
	internal RegisterCatalog MCURegisters
	{
		get
		{
			if (_MCURegistersLoaded)
				return _MCURegisters;
			_MCURegistersLoaded = true;
			_MCURegisters = null;
			try
			{
				var prefs = ((ProjectInfo2)Project)?.ProjectSettings2?.GetDebugPreferences(false);
				string file = prefs?.RegisterDefinitionFile;
				if (string.IsNullOrEmpty(file))
					file = (((ProjectInfo2)Project)?.ProjectConfiguration.Project as ExternalEmbeddedProjectSubsystemSettings)?.MCUDefinitionFile;
				file = ExpandPath(file);
				if (file == null || !File.Exists(file))
					return null;

				var types = new RegisterCatalog.TypeNameTable();
				types.SetTypeName("unsigned short", 2);
				types.SetTypeName("unsigned int", 4);
				types.SetTypeName("unsigned long long", 8);
				var extra = (prefs?.AuxiliaryRegisterDefinitionFiles ?? new string[0]).Select(ExpandPath).Where(f => f != null).ToArray();
				_MCURegisters = new RegisterCatalog(file, types, extra);
			}
			catch (Exception ex)
			{
				Logger.Log3.LogError(ex, "failed to load the register definition");
				_MCURegisters = null;
			}
			return _MCURegisters;
		}
	}

	/// <summary>The path with the project's build variables ($(ProjectDir) ...) expanded; null for none.</summary>
	string ExpandPath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		return Project?.CommandTransformer != null ? Project.CommandTransformer.Transform(path) : path;
	}

	/// <summary>A new watcher of the target's registers over gdb (the caller disposes it); null before gdb starts.</summary>
	public IRegisterWatcher RegisterWatcher => Debugger == null ? null : new GdbRegisterWatcher(Debugger);

	/// <summary>Raised (with this session as sender) right before the per-user preferences are saved.</summary>
	public event EventHandler PreferencesSaving;

	/// <summary>
	/// Lets the windows put their state into the preferences, stores the embedded preferences made
	/// during the session in the per-user settings, and writes the per-user file.
	/// </summary>
	public void SavePreferences()
	{
		var settings = ((ProjectInfo2)Project)?.ProjectSettings2;
		if (settings == null)
			return;
		PreferencesSaving?.Invoke(this, EventArgs.Empty);
		var lazy = Project.EmbeddedPreferences;
		if (lazy.Created && lazy.GetOrCreate(false) is EmbeddedDebugSubsystemPreferences embedded)
			settings.GetDebugPreferences(true).EmbeddedPreferences = embedded;
		if (settings.GetDebugPreferences(false) != null)
			settings.SavePerUserSettings();
	}

	/// <summary>Announces changes of the session's settings; the announcements can be held back on one thread.</summary>
	public readonly PropertyChangeGate IncrementalPropertyChanges = new PropertyChangeGate();

	/// <summary>
	/// Makes the given register definition file the main one, or (isAuxiliary) adds it to the
	/// auxiliary ones, replacing one with the same file name; the registers are loaded again on next
	/// use. With save set, the per-user settings are written at once.
	/// </summary>
	public void AddOrReplaceRegisterHeaderReference(string path, bool save, bool isAuxiliary = false)
	{
		if (string.IsNullOrEmpty(path))
			throw new ArgumentNullException(nameof(path));
		var settings = ((ProjectInfo2)Project)?.ProjectSettings2;
		if (settings == null)
			throw new Exception("The session has no project settings to keep the register definition in");

		var prefs = settings.GetDebugPreferences(true);
		if (isAuxiliary)
		{
			string name = Path.GetFileName(path);
			var list = (prefs.AuxiliaryRegisterDefinitionFiles ?? new string[0]).Where(f => !string.Equals(Path.GetFileName(f), name, StringComparison.InvariantCultureIgnoreCase)).ToList();
			list.Add(path);
			prefs.AuxiliaryRegisterDefinitionFiles = list.ToArray();
		}
		else
			prefs.RegisterDefinitionFile = path;

		_MCURegistersLoaded = false;
		_MCURegisters = null;
		if (save)
			SavePreferences();
		IncrementalPropertyChanges.RaiseChanged(nameof(MCURegisters));
	}

	/// <summary>
	/// Raises Changed for a changed setting, unless announcements are suspended on the current
	/// thread; then the change is noted and announced when the suspension ends (if asked for).
	/// </summary>
	public class PropertyChangeGate
	{
		readonly ThreadLocal<int> _SuspendCount = new ThreadLocal<int>();
		readonly ThreadLocal<HashSet<string>> _Pending = new ThreadLocal<HashSet<string>>(() => new HashSet<string>());

		/// <summary>Raised with the name of the changed setting.</summary>
		public event Action<string> Changed;

		public bool IsSuspendedOnCurrentThread => _SuspendCount.Value > 0;

		public void RaiseChanged(string name)
		{
			if (IsSuspendedOnCurrentThread)
				_Pending.Value.Add(name);
			else
				Changed?.Invoke(name);
		}

		/// <summary>
		/// Holds back announcements on this thread until the result is disposed; then the held-back
		/// ones are announced when announceOnResume is set, else dropped (the caller has handled them).
		/// </summary>
		public IDisposable SuspendOnCurrentThread(bool announceOnResume)
		{
			_SuspendCount.Value++;
			return new Suspension(this, announceOnResume);
		}

		void Resume(bool announce)
		{
			if (--_SuspendCount.Value > 0)
				return;
			var pending = _Pending.Value.ToArray();
			_Pending.Value.Clear();
			if (announce)
				foreach (var name in pending)
					Changed?.Invoke(name);
		}

		class Suspension : IDisposable
		{
			PropertyChangeGate _Owner;
			readonly bool _Announce;

			public Suspension(PropertyChangeGate owner, bool announce)
			{
				_Owner = owner;
				_Announce = announce;
			}

			public void Dispose()
			{
				var owner = Interlocked.Exchange(ref _Owner, null);
				owner?.Resume(_Announce);
			}
		}
	}
}
