/*
 * Gives kernel-mode debugging what it needs to know about an embedded target: whether GDB runs
 * remotely, an optional auto-detected board name, the debug methods the user can select, and an
 * MCU built from the board name.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Add_In;
using VisualGDB.Backend;
using BSPEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF.Wizards;

namespace VisualGDB.Common_GUI.WPF
{
    public class KernelModeEmbeddedDebugContext : IKernelModeDebugContext
    {
        /// <summary>
        /// The method list is fetched on first access and cached. If the source returns null, the
        /// field stays null and the query repeats on the next access.
        /// </summary>
        public LoadedBSP.LoadedDebugMethod[] AllMethods => _AllMethods ?? (_AllMethods = DebugMethodSource.GetAllManuallySelectableMethods()?.ToArray());
        LoadedBSP.LoadedDebugMethod[] _AllMethods;

        public KernelModeEmbeddedDebugContext(bool runsRemotely, string boardName)
        {
            GDBRunsRemotely = runsRemotely;
            AutoDetectedBoardName = boardName;
        }

        public bool GDBRunsRemotely { get; }
        public string AutoDetectedBoardName { get; }

        public LoadedBSP.ConfiguredMCU SynthesizeMCU()
        {
            // A null board name falls back to "Kernel" for both the ID and the display name, and
            // the configuration dictionary starts empty.
            return new LoadedBSP.ConfiguredMCU(new LoadedBSP.LoadedMCU() { ExpandedMCU = new MCU() { ID= AutoDetectedBoardName ?? "Kernel", UserFriendlyName = AutoDetectedBoardName ?? "Kernel" } }, new Dictionary<string, string>());
        }
    }
}
