using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace VisualGDB
{
    /// <summary>Per-user preferences that are not saved with the project or are even not version controlled</summary>
    public class VisualGDBUserPreferences
    {
        /// <summary>
        /// One per-user override of a project build variable, matched to the project variable by
        /// name.
        /// </summary>
        public struct VariableValue
        {
            public string Name;
            public string Value;
        }

        /// <summary>Per-user variable value overrides</summary>
        public List<VariableValue> UserDefinedVariableValues;

        /// <summary>Debug preferences</summary>
        public DebugPreferencesBase DebugPreferences;

        /// <summary>
        /// Debugger state kept per user in the .user file rather than in the shared project
        /// settings.
        /// </summary>
        public class DebugPreferencesBase
        {
            /// <summary>Changed signals</summary>
            public GdbSessionBase.SignalInfo[] ChangedSignals;

            /// <summary>Catchpoint configuration</summary>
            public DebuggerSession.BreakpointManager.CatchpointSummary CatchpointConfiguration;

            /// <summary>Visual watches</summary>
            public VisualWatch[] VisualWatches;

            /// <summary>Global visual watch preferences</summary>
            public VisualWatchPreferences VisualWatchPreferences;

            public bool MaskInterruptsWhileStepping;

            /// <summary>Real-time watch preferences</summary>
            public VisualGDB.Backend.AdvancedAnalysis.RealTimeWatchPreferences RealTimeWatchPreferences;

            /// <summary>
            /// Breakpoints set in CMake scripts; serialized as plain fields.
            /// </summary>
            public CMakeBreakpoint[] CMakeBreakpoints;

            /// <summary>Memory window preferences</summary>
            public List<GalleRio.MemoryWindowPreferences> MemoryWindowPreferences = new List<GalleRio.MemoryWindowPreferences>();
            public string RegisterDefinitionFile;

            /// <summary>Extra register definition files whose register sets are added to the main one</summary>
            public string[] AuxiliaryRegisterDefinitionFiles;

            /// <summary>Embedded debugging preferences (hardware register filters and states, PIO)</summary>
            public VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemPreferences EmbeddedPreferences;

            /// <summary>Settings for currently selected RTOS plugin</summary>
            public VisualGDBProjectHelpers.PropertyDictionary RTOSThreadPluginSettings;
        }

        /// <summary>
        /// InternalType is stored as a raw integer so the file does not depend on an enum
        /// definition.
        /// </summary>
        public struct CMakeBreakpoint
        {
            public int InternalType;
            public string Argument;
        }

        /// <summary>
        /// Settings is kept as raw XML so each visualizer can store its own format without the
        /// serializer knowing its type.
        /// </summary>
        public struct VisualWatch
        {
            public string Expression;
            [XmlAnyElement("Settings")] public XmlElement Settings;
            public string VisualizerID;
        }

        /// <summary>
        /// Preferences shared by all visual watches, plus per-provider blobs.
        /// </summary>
        public struct VisualWatchPreferences
        {
            public string DefaultProvider;
            public VisualWatchProviderPreferences[] ProviderPreferences;
        }

        /// <summary>
        /// Preferences is raw XML owned by the provider identified by ProviderID.
        /// </summary>
        public struct VisualWatchProviderPreferences
        {
            public string ProviderID;
            [XmlAnyElement("Preferences")] public XmlElement Preferences;
        }
    }
}
