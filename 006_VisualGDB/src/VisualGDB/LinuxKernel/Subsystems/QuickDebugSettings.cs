/*
 * Defines the XML-serialized settings of the Linux kernel debugger: per-session options, the debug
 * subsystem settings that hold them, a family of connection types and symbol loading options.
 * Field initializers supply the defaults that a new object, or one read from XML lacking those
 * elements, keeps. The XmlType names fix the type names stored in saved settings. The XmlInclude
 * lists tell XmlSerializer which derived types may appear where a base type is declared.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.Xml.Serialization;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Utils;
using VisualGDB.Connections.DeploymentSubsystems.Linux.AutoDetect;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Utils.ExternalTools;
using VisualGDB.Utils.Paths;
using VisualKernelCommon;
using System.Management;

namespace VisualGDB.LinuxKernel.Subsystems
{
    public class LinuxKernelSessionSettings
    {
        public bool DebugHangingMachine;
        public bool DelayedSymbolLoadingWorkaround;
        public bool StopOnModuleEvents;
        public string ExistingKallsymsDump;
        public bool EnumerateModulesOnStart = true, DetectModuleLoadEvents = true;
        public bool HookPrintk = true;
        public bool EnableDebugHelper = true;
        public LinuxKernelSymbolSettings SymbolSettings = new LinuxKernelSymbolSettings();
        public bool DetectKernelLoadOffset = true;
        public string ModuleLoadArgs;
        public int LiveMemoryPort = 19788;
        public bool ShowLiveKernelSymbols = true;
        /// <summary>
        /// Null leaves the choice unset, distinct from an explicit true or false.
        /// </summary>
        public bool? KeepBreakpointsInserted = null;

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares its SymbolSettings object with the
        /// original and a change to that object shows in both; the other fields are values or
        /// strings.
        /// </summary>
        public LinuxKernelSessionSettings Clone()
        {
            return (LinuxKernelSessionSettings)this.MemberwiseClone();
        }
    }

    [XmlType("com.visualgdb.debug.linux.kernel")]
    public class LinuxKernelDebugSubsystemSettings : DebugSubsystemSettingsBase
    {
        public string DeploymentDirectory = "/tmp";
        /// <summary>
        /// KernelBuildInfo.GdbCommand returns this template's Command, or null when the template is
        /// null.
        /// </summary>
        public ZalmeZa.Commands.CommandLineAction GDBCommandTemplate;
        public LinuxKernelSessionSettings SessionSettings = new LinuxKernelSessionSettings();
        public bool StartTracingAutomatically = true;
        public bool GenerateCtrlBreakInsteadOfCtrlC;
        public bool RunGDBWithSUDO;
        /// <summary>
        /// Holds one of the KernelConnectionSettings subclasses; the XmlInclude list on that base
        /// lets it be read back as the right type.
        /// </summary>
        public KernelConnectionSettings KernelConnection;
        public string[] ExtraTracedModuleNames;
    }

    /// <summary>
    /// Each concrete connection type has to be listed here, or XmlSerializer cannot write or read
    /// it through this base type.
    /// </summary>
    [XmlInclude(typeof(KernelConnectionSettings.CustomHostPort))]
    [XmlInclude(typeof(KernelConnectionSettings.VirtualMachine))]
    [XmlInclude(typeof(KernelConnectionSettings.KGDB))]
    [XmlInclude(typeof(KernelConnectionSettings.KGDBoE))]
    [XmlInclude(typeof(KernelConnectionSettings.EDPBased))]
    [XmlInclude(typeof(KernelConnectionSettings.TraceOnly))]
    public abstract class KernelConnectionSettings
    {
        /// <summary>
        /// A getter-only auto-property with no initializer, so it is null unless a subclass
        /// overrides it; XmlIgnore keeps it out of the saved data.
        /// </summary>
        [XmlIgnore]
        public virtual string Title
        {
            get;
        }

        /// <summary>
        /// Protected, so only subclasses construct it; each subclass shown gets the implicit public
        /// parameterless constructor that XmlSerializer needs.
        /// </summary>
        protected KernelConnectionSettings()
        {

        }

        [XmlType("com.visualgdb.debug.linux.kernel.connection.custom")]
        public class CustomHostPort : KernelConnectionSettings
        {
            public string Host;
            public int Port;
            public CommandLineAction GDBStub;
            public CommonGDBServerSettings GDBStubSettings;
            public string AdditionalDetachCommand;
        }

        [XmlType("com.visualgdb.debug.linux.kernel.connection.vm")]
        public class VirtualMachine : KernelConnectionSettings
        {
            public string VMFile;
            public enum VMBitness
            {
                [DisplayLabel("Auto-detect")]
                AutoDetet,
                [DisplayLabel("32-bit")]
                Force32Bit,
                [DisplayLabel("64-bit")]
                Force64Bit
            }

            public VMBitness Bitness = VMBitness.AutoDetet;

            public string Type;
        }

        /// <summary>
        /// The local endpoint is polymorphic too, so its three kinds are included on this class.
        /// </summary>
        [XmlType("com.visualgdb.debug.linux.kernel.connection.kgdb")]
        [XmlInclude(typeof(KernelConnectionSettings.KGDB.Pipe))]
        [XmlInclude(typeof(KernelConnectionSettings.KGDB.HostPort))]
        [XmlInclude(typeof(KernelConnectionSettings.KGDB.ComPort))]
        public class KGDB : KernelConnectionSettings
        {
            public string KgdbocArguments;
            public LocalEndpointBase LocalEndpoint;
            public bool ExplicitSwitchFromKDB;
            public bool ManualSwitchFromKDB;
            public const int DefaultRemoteTimeout = 20;
            public int RemoteTimeout = DefaultRemoteTimeout;


            public abstract class LocalEndpointBase
            {
                protected LocalEndpointBase()
                {
                }
            }

            [XmlType("com.visualgdb.debug.linux.kernel.connection.kgdb.pipe")]
            public class Pipe : LocalEndpointBase
            {
                public string PipeName;
            }

            [XmlType("com.visualgdb.debug.linux.kernel.connection.kgdb.hostport")]
            public class HostPort : LocalEndpointBase
            {
                public string Host;
                public int Port;
            }

            [XmlType("com.visualgdb.debug.linux.kernel.connection.kgdb.comport")]
            public class ComPort : LocalEndpointBase
            {
                public string COMPort;
                public bool IsRemote;
            }
        }

        [XmlType("com.visualgdb.debug.linux.kernel.connection.kgdboe")]
        public class KGDBoE : KernelConnectionSettings
        {
            public string DeviceName;
            public string ExplicitLocalIp;
            public int Port = 31337;
            public bool ForcedSingleCpuMode = true;
        }

        [XmlType("com.visualgdb.debug.linux.kernel.connection.edp")]
        public class EDPBased : KernelConnectionSettings, ISettingsObjectWithDriverCheckSetting
        {
            public DebugMethodReference DebugMethod;

            /// <summary>
            /// Defaults to true, so a new object, or one read without this element, checks
            /// interface drivers.
            /// </summary>
            public bool CheckInterfaceDrivers
            {
                get; set;
            } = true;

        }


        [XmlType("com.visualgdb.debug.linux.kernel.connection.traceonly")]
        public class TraceOnly : KernelConnectionSettings
        {
            /// <summary>
            /// Initialized so that a new TraceOnly connection starts with a parameters object.
            /// </summary>
            public GDBSessionLaunchOptions.TraceDebugParameters Parameters = new GDBSessionLaunchOptions.TraceDebugParameters();
        }
    }

    public class LinuxKernelSymbolSettings
    {
        /// <summary>
        /// Together with the enabled in-tree module list, this decides which in-tree module symbols
        /// are loaded; both auto-load switches below default to on.
        /// </summary>
        public LinuxKernelSymbolLoadMode InTreeModuleMode;
        public string[] EnabledInTreeModules;
        public string[] AdditionalModuleSymbolFiles;
        public bool AutoLoadSymbolsForMainModule = true;
        public bool AutoLoadInTreeSymbolsOnModuleLoad = true;
    }

    /// <summary>
    /// An empty subclass whose XmlType gives the preferences their own stored type name.
    /// </summary>
    [XmlType("com.visualgdb.debug.linux.kernel.preferences")]
    public class LinuxKernelDebugSubsystemPreferences : SubsystemPreferences
    {
    }
}
