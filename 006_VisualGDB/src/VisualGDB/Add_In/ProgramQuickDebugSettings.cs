using BSPEngine;
using ZalmeZa.Commands;
using VisualGDB.Wizard.Common;

namespace VisualGDB.Add_In
{
    /// <summary>
    /// Quick-debug settings for a program run under gdb on this computer or on a remote host.
    /// The field names match the elements of the older flat preset layout, which
    /// QuickDebugPreset.V2CompatibilityHelper fills in by name.
    /// </summary>
    public class ProgramQuickDebugSettings : DebugSettingsBase
    {
        /// <summary>
        /// Null runs the program on this computer.
        /// </summary>
        public RemoteHostSettings RemoteHost;
        public ToolchainKey Toolchain;
        public CommandLineAction DebuggedProgram;
        public bool RunGDBUnderSudo;
        /// <summary>
        /// A core dump to load instead of starting the program.
        /// </summary>
        public string CoreDumpFile;
        public bool GenerateCtrlBreakInsteadOfCtrlC;
        /// <summary>
        /// Set for a script run under the Python interpreter; null for a native program.
        /// </summary>
        public PythonWizardSettings PythonSettings;
    }
}
