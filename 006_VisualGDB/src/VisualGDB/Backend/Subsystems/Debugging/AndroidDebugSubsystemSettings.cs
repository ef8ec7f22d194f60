using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Debugging
{
    /// <summary>
    /// Debug settings of an Android project: how gdbserver is started on the device and reached
    /// through a forwarded port. Defaults match those of the older single-object settings.
    /// </summary>
    [XmlType("com.visualgdb.debug.android")]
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

        /// <summary>LLDB instead of GDB debugs the app.</summary>
        public bool UseLLDB;
        /// <summary>The gdbserver to push to the device; empty picks the one of the NDK.</summary>
        public string GDBServer;
        /// <summary>The activity started when the app is launched; empty starts the launcher activity.</summary>
        public string StartupActivity;
        /// <summary>Extra arguments of "am start".</summary>
        public string LaunchAMStartParameters;
        /// <summary>Extra flags of "pm install".</summary>
        public string ExtraInstallFlags;
        /// <summary>The app starts gdbserver itself (gdbserver_launcher.c) instead of run-as, for devices whose run-as is broken.</summary>
        public bool EnableRunAsWorkaround;
        public LinkerWorkaroundMode SharedLibraryBreakpointWorkaroundMode;
        /// <summary>The app_process binary the debugger loads symbols of.</summary>
        public AppProcessExecutableType AppProcess;
        /// <summary>Additional directories (';'-separated) searched for the symbols of shared libraries.</summary>
        public string AdditionalSearchPath;
        /// <summary>The name of a service process to attach to instead of the app's main process; null attaches to the app.</summary>
        public string ServiceProcessToAttach;
        /// <summary>How a stand-alone executable (not an app) is deployed and debugged.</summary>
        public StandaloneExeDebugSettings StandaloneExeSettings = new StandaloneExeDebugSettings();

        /// <summary>
        /// Debug settings of a stand-alone native executable: where it is deployed on the device,
        /// how it is started and under which package it runs.
        /// </summary>
        public class StandaloneExeDebugSettings
        {
            /// <summary>The order is that of the choices on the debug property page.</summary>
            public enum DebugStartMode
            {
                LaunchNewInstance,
                AttachToExistingInstance,
                AttachManually,
            }

            public string DeploymentDirectory;
            public string CommandLineArguments;
            public string WorkingDirectory;
            public ZalmeZa.Commands.ModifiedEnvirionment Environment;
            public bool StartGDBServerAsRoot;
            public DebugStartMode LaunchMode;
            /// <summary>The package whose user the executable runs as (through run-as); null runs it as the shell user.</summary>
            public string RunAsPackage;
        }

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
