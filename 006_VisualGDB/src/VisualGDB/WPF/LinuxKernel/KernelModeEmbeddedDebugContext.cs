/*
 * Supplies the debug-method editor with a kernel-mode context: whether GDB runs remotely, a lazily
 * cached list of manually selectable debug methods, and a placeholder MCU named after the detected
 * board, or "Kernel" when there is none.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using BSPEngine;

namespace VisualGDB.WPF.LinuxKernel
{
	public class KernelModeEmbeddedDebugContext : IKernelModeDebugContextImpl
	{
		public LoadedBSP.LoadedDebugMethod[] AllMethods
		{
			get
			{
				// The result is cached once it is non-null; a null from the source is queried
				// again on the next read.
				return _AllMethods = _AllMethods ?? DebugMethodSource.GetAllManuallySelectableMethods()?.ToArray();
			}
		}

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
			return new LoadedBSP.ConfiguredMCU(new LoadedBSP.LoadedMCU { ExpandedMCU = new MCU { ID = AutoDetectedBoardName ?? "Kernel", UserFriendlyName = AutoDetectedBoardName ?? "Kernel" } }, new Dictionary<string, string>());
		}
	}
}
