using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Debugging
{
    /// <summary>
    /// Debug settings of an Android project: how gdbserver is started on the device and reached
    /// through a forwarded port. Defaults match those of the older single-object settings.
    /// </summary>
    public class AndroidDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
    {
        public int RemotePort = 5039, LocalPort = 5039;
        public int GDBServerStartupTimeout = 10000;
        public int AdditionalGDBServerStartupDelay;
        public string PreferredDevice;
        public bool UseDefaultInstallDir;
        public bool DoubleSlashWorkaround = true;
        public bool ShowLogCat = true;
        public bool EnableThreadNameWatcher = true;
        public AlreadyRunningDecision AlreadyRunningDecision;
        public string ToolchainWithGDB;

        [XmlIgnore]
        public object CustomDebugPreset;

        /// <summary>
        /// How breakpoints set before the dynamic linker has loaded the library are handled; the
        /// order is that of the choices on the quick debug form (automatic detection first).
        /// </summary>
        public enum LinkerWorkaroundMode
        {
            Auto,
            Disabled,
            Enabled,
            EnabledWithEvenAddress,
        }
    }
}
