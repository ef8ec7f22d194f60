/*
 * Control contract for editing kernel connection settings. It checks support for given settings,
 * validates input and returns an error string, takes a debug context, raises a change event, and
 * exposes a title, icon and short label.
 */
using System;
using ZalmeZa.Commands;
using VisualGDB.LinuxKernel.Subsystems;

namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel
{
	public interface IKernelConnectionSettingsControl
	{
		KernelConnectionSettings Settings { get; set; }
		bool IsSupported(KernelConnectionSettings settings);
		string CheckInputsAndReturnErrorIfAny();
		void SetDebugContext(KernelDebugContext ctx);
		event EventHandler SettingsChanged;
		string Title { get; }
		KernelConnectionModeIcon Icon { get; }
		string ShortLabel { get; }
	}
}
