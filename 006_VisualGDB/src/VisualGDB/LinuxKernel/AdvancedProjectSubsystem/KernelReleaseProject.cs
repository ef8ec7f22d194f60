/*
 * Stores the settings of a kernel release project: source and build machines, kernel version,
 * GUID, compiler binary, modules directory and cache file name, plus three display options that
 * all default to true.
 */
using System;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using VisualGDB.Backend;

namespace VisualGDB.LinuxKernel.AdvancedProjectSubsystem
{
    public class KernelReleaseProject
    {
        public RemoteHostSettings SourceMachine;
        public KernelVersion KernelVersion;
        public Guid GUID;
        public RemoteHostSettings BuildMachine;
        public string GCCBinary = "gcc";
        public string BuildModulesDirectory;
        public string CacheFile = "KernelRelease.vkrnlcache";
        public bool GroupModulesByPaths = true, GroupSourcesByTypes = true, ShowModulesSeparately = true;
    }
}
