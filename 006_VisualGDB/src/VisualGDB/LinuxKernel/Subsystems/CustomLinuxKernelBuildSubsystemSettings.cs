/*
 * Holds serialized settings for GNU Make kernel builds, per-command overrides and the cached
 * in-tree module list.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.LinuxKernel.Subsystems
{
    /// <summary>
    /// The XML type name equals GnuMakeKernelSubsystem.SubsystemTypeId.
    /// </summary>
    [XmlType(@"com.visualgdb.build.linux.kernel.custom_kernel")]
    public class CustomLinuxKernelBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        public bool VerboseBuild;
        /// <summary>
        /// Zero or less means use the nproc count; 1 adds no -j.
        /// </summary>
        public int ParallelJobCount;
        public ModuleHandlingMode ModuleHandlingMode;
        public ModifiedEnvirionment MakeEnvironment;
        public string AdditionalMakeArgs;
        /// <summary>
        /// Download and install are on by default; both run only without a separate build host.
        /// </summary>
        public bool AutoDownloadKernel = true;
        public bool AutoInstallKernel = true;
        public bool BuildWithSudo;
        public string MakeExecutable = @"make";

        public LinuxKernelCrossCompilationSettings CrossCompilationSettings;
        public string EmbeddedDistroID;

        /// <summary>
        /// A non-empty Build or Clean command replaces the generated make line.
        /// </summary>
        public KernelBuildCommandOverrides CommandOverrides;
    }

    public class KernelBuildCommandOverrides
    {
        public CommandLineAction Build;
        public CommandLineAction Clean;
        public CommandLineAction Install;
    }

    /// <summary>
    /// Saved as KnownKernelModules.xml; reused only for the same build host and kernel location.
    /// </summary>
    public class InTreeModuleCache
    {
        public InTreeKernelModule[] IndexedModules;
        public RemoteHostSettings GDBMachine;
        public string KernelLocation;
    }
}
