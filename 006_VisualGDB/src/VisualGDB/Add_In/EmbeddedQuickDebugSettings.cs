using BSPEngine;
using VisualGDBProjectHelpers;

namespace VisualGDB.Add_In
{
    /// <summary>
    /// Quick-debug settings for an ELF file run on a device: the toolchain, the device and its
    /// package, and the debug method that reaches it.
    /// </summary>
    public class EmbeddedQuickDebugSettings : DebugSettingsBase
    {
        public string ToolchainID;
        public ToolchainVersion ToolchainVersion;
        public string BSPID;
        public string MCUID;
        public string MCUDefinitionFile;
        public DebugMethodReference DebugMethod;
        public string DebuggedELFFile;
        public string ThreadPlugin;
        /// <summary>
        /// Stop at the entry point rather than at the initial breakpoint of the preset.
        /// </summary>
        public bool StopAtEntryPoint;
        public SourceDirMapping PathMappings;
    }
}
