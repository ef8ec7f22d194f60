using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Debugging
{
    /// <summary>
    /// Debug settings of an embedded project: the debug method (its ID and its own configuration
    /// node) that connects gdb to the device, the dynamic analysis settings and the software
    /// tracing settings (null when tracing was never set up).
    /// </summary>
    [XmlType("com.visualgdb.debug.embedded")]
    public class EmbeddedDebugSubsystemSettings : DebugSubsystemSettingsBase, ISettingsObjectWithDriverCheckSetting
    {
        public DebugMethodReference DebugMethod;
        public LanlaLix.Logic.EmbeddedDynamicAnalysisSettings DynamicAnalysisSettings;
        public EmbeddedSoftwareTracingSettings SoftwareTracingSettings;
        /// <summary>Code coverage collection for the device (null when never set up).</summary>
        public RemoteDebugSubsystemSettings.CodeCoverageSettings CodeCoverage;

        /// <summary>
        /// Whether a session checks that the debug interface's device and driver are there; on
        /// by default, so settings saved without it still check.
        /// </summary>
        public bool CheckInterfaceDrivers { get; set; } = true;
    }
}
