/*
 * Defines the contract for a control that edits one kind of Linux kernel debug connection: it
 * holds settings, says whether it supports given settings, reports input errors, accepts the hosts
 * in use and signals changes.
 */
using System;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
	public enum KernelConnectionModeIcon
	{
		/// <summary>
		/// Explicit numbers keep each icon's value fixed even if members are reordered.
		/// </summary>
		VM = 0,
		UART = 1,
		Ethernet = 2,
		JTAG = 3,
		Custom = 4
	}

	public struct KernelDebugContext
	{
		public ZalmeZa.Commands.RemoteHostSettings GDBHost;
		public ZalmeZa.Commands.RemoteHostSettings TargetHost;
		public string EmbeddedReleaseID;
	}

	public interface IKernelConnectionSettingsControl
	{
		VisualGDB.LinuxKernel.Subsystems.KernelConnectionSettings Settings { get; set; }
		bool IsSupported(LinuxKernel.Subsystems.KernelConnectionSettings settings);
		string CheckInputsAndReturnErrorIfAny();
		void SetDebugContext(KernelDebugContext ctx);
		event System.EventHandler SettingsChanged;

		string Title { get; }
		KernelConnectionModeIcon Icon { get; }
		string ShortLabel { get; }
	}
}
