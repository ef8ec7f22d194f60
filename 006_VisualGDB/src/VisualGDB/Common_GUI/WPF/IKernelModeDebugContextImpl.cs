/*
 * Extends the kernel-mode debug context with all loaded debug methods and a way to synthesize a
 * configured MCU.
 */
using VisualGDB.Backend;
using BSPEngine;
using ZalmeZa;
using static BSPEngine.LoadedBSP;

namespace VisualGDB.Common_GUI.WPF
{
	public interface IKernelModeDebugContextImpl : IKernelModeDebugContext
	{
		LoadedDebugMethod[] AllMethods { get; }
		ConfiguredMCU SynthesizeMCU();
	}
}
