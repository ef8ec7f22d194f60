using System;
using System.IO;
using BSPEngine;

namespace VisualGDB.Backend.TeamSettings
{
    /// <summary>
    /// Reads the team settings that this computer follows: the local state (whether team settings
    /// are on and which shared settings file they come from) and the shared file itself. Every item
    /// read from the shared file is marked as shared, so the editors refuse to change it.
    /// An isolated engine reads neither and holds empty settings, so that a host under test does
    /// not pick up what this computer shares.
    /// </summary>
    public class TeamSettingsEngine
    {
        /// <summary>
        /// Name of the local state file in the per-user data directory.
        /// </summary>
        public const string StateFileName = "TeamSettingsState.xml";

        private readonly bool _Isolated;
        private readonly object _Lock = new object();
        private TeamSettingsState _State;
        private VisualGDBTeamSettings _TeamSettings;

        public TeamSettingsEngine(bool isolated)
        {
            // Nothing is read here; the files are read on first use, so a host that never asks
            // for team settings never touches them.
            _Isolated = isolated;
        }

        /// <summary>
        /// True when the engine ignores the state and shared files of this computer.
        /// </summary>
        public bool IsIsolated
        {
            get { return _Isolated; }
        }

        public static string StateFilePath
        {
            get { return Path.Combine(HostHelpers.LocalDataDirectory, StateFileName); }
        }

        public TeamSettingsState State
        {
            get
            {
                EnsureLoaded();
                return _State;
            }
        }

        /// <summary>
        /// The shared settings; empty (never null) when team settings are off, isolated or could
        /// not be read.
        /// </summary>
        public VisualGDBTeamSettings TeamSettings
        {
            get
            {
                EnsureLoaded();
                return _TeamSettings;
            }
        }

        public bool IsEnabled
        {
            get
            {
                var state = State;
                return state.Enabled && !string.IsNullOrEmpty(state.Location);
            }
        }

        /// <summary>
        /// Drops what was read, so the next access reads the state and the shared file again.
        /// </summary>
        public void Reload()
        {
            lock (_Lock)
            {
                _State = null;
                _TeamSettings = null;
            }
        }

        private void EnsureLoaded()
        {
            lock (_Lock)
            {
                if (_State != null)
                    return;

                TeamSettingsState state = _Isolated ? new TeamSettingsState() : LoadState();
                state.StateTimestamp = DateTime.Now;

                VisualGDBTeamSettings shared = null;
                if (!_Isolated && state.Enabled && !string.IsNullOrEmpty(state.Location))
                    shared = LoadSharedSettings(state.Location);

                _TeamSettings = shared ?? new VisualGDBTeamSettings();
                _State = state;
            }
        }

        private static TeamSettingsState LoadState()
        {
            string path = StateFilePath;
            try
            {
                if (File.Exists(path))
                    return XmlTools.LoadObject<TeamSettingsState>(path) ?? new TeamSettingsState();
            }
            catch (Exception ex)
            {
                // A damaged state file turns team settings off rather than stopping the host.
                Logger.Warning.LogException(ex, "Failed to read the team settings state from " + path);
            }

            return new TeamSettingsState();
        }

        private static VisualGDBTeamSettings LoadSharedSettings(string location)
        {
            try
            {
                if (!File.Exists(location))
                {
                    Logger.Warning.WriteLine("Team settings file " + location + " does not exist; team settings are not applied.");
                    return null;
                }

                var settings = XmlTools.LoadObject<VisualGDBTeamSettings>(location);
                if (settings != null)
                    MarkAsShared(settings);
                return settings;
            }
            catch (Exception ex)
            {
                Logger.Warning.LogException(ex, "Failed to read the team settings from " + location);
                return null;
            }
        }

        /// <summary>
        /// Flags every connection, alias, toolchain and quick debug preset as coming from the
        /// shared file. Missing lists (an older file) are filled with empty ones.
        /// </summary>
        private static void MarkAsShared(VisualGDBTeamSettings settings)
        {
            if (settings.SharedConnections == null)
                settings.SharedConnections = new System.Collections.Generic.List<VisualGDBTeamSettings.SharedSSHConnectionSettings>();
            foreach (var conn in settings.SharedConnections)
                if (conn?.Settings != null)
                    conn.Settings.IsShared = true;

            if (settings.SharedAliases == null)
                settings.SharedAliases = new System.Collections.Generic.List<ConnectionAliasStore.AliasRecord>();
            // Alias records are structs, so each one is written back after the flag is set.
            for (int i = 0; i < settings.SharedAliases.Count; i++)
            {
                var alias = settings.SharedAliases[i];
                alias.IsShared = true;
                settings.SharedAliases[i] = alias;
            }

            if (settings.SharedHostSettings == null)
                settings.SharedHostSettings = new System.Collections.Generic.List<SharedHostSettings>();
            foreach (var host in settings.SharedHostSettings)
            {
                if (host == null)
                    continue;
                if (host.RelatedSettings.HasValue)
                {
                    var related = host.RelatedSettings.Value;
                    related.IsShared = true;
                    host.RelatedSettings = related;
                }
                if (host.Toolchains != null)
                    foreach (var tc in host.Toolchains)
                        if (tc != null)
                            tc.IsShared = true;
            }

            if (settings.SharedQuickDebugPresets == null)
                settings.SharedQuickDebugPresets = new System.Collections.Generic.List<VisualGDB.Add_In.QuickDebugPreset>();
            foreach (var preset in settings.SharedQuickDebugPresets)
                if (preset != null)
                    preset.IsShared = true;

            if (settings.SharedPackages == null)
                settings.SharedPackages = new System.Collections.Generic.List<SharedPackageID>();
            if (settings.SharedGlobalSettings == null)
                settings.SharedGlobalSettings = new GlobalTeamSettings();
        }
    }
}
