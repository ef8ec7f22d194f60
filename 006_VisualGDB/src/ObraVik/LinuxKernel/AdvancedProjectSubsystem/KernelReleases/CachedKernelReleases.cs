/*
 * Holds settings for a kernel release project and the entries of the list of kernel sources to
 * skip, both plain data with defaults.
 */
using System;
using ZalmeZa.Commands;
using VisualGDB.LinuxKernel;

// ReSharper disable RedundantNameQualifier
namespace ObraVik.LinuxKernel.AdvancedProjectSubsystem.KernelReleases
{
    public class KernelReleaseProject
    {
        public RemoteHostSettings SourceMachine;
        public KernelVersion KernelVersion;
        public Guid GUID;
        public RemoteHostSettings BuildMachine;
        public string BuildModulesDirectory;
        /// <summary>
        /// Used as the compiler binary when specs are probed for each argument set.
        /// </summary>
        public string GCCBinary = "gcc";
        public string CacheFile = "KernelRelease.vkrnlcache";
        public bool GroupModulesByPaths = true, GroupSourcesByTypes = true, ShowModulesSeparately = true;
    }

    public class BlacklistedKernelSourceFile
    {
        /// <summary>
        /// Matched against bare source file names; a null name is treated as empty.
        /// </summary>
        public string Name;
    }
}
