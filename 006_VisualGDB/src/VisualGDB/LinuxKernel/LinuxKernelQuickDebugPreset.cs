/*
 * Serializable bundle of host, connection, session, build and GDB settings for a Linux kernel
 * quick-debug preset. Every preset goes through the static Manager collection, which is built with
 * "QuickDebugPresets", the ".kquickdbg" extension and Name as the key selector. Save hands the
 * preset to Manager and passes MessageDialogs.LogError for error reporting.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBProjectHelpers;

namespace VisualGDB.LinuxKernel
{
	public class LinuxKernelQuickDebugPreset : BSPEngine.XmlTools.SerializableObjectWithFileNameTracking
	{
		public string Name;
		public ZalmeZa.Commands.RemoteHostSettings KernelDebugHost;
		public ZalmeZa.Commands.RemoteHostSettings BuildHost;
		public KernelConnectionSettings KernelConnection;
		public LinuxKernelSessionSettings SessionSettings;
		public KernelVersion KernelVersion;
		public LinuxKernelCrossCompilationSettings CrossCompilationSettings;
		public ZalmeZa.Commands.CommandLineAction GDBCommandTemplate;
		public VisualGDBProjectHelpers.GDBSettings AdditionalGDBSettings;
		public GDBStartup AdditionalStartupCommands;
		public bool RunWithSudo;
		public string[] TracedModuleNames;

		public static readonly TrackedObjectCollection<LinuxKernelQuickDebugPreset> Manager = new TrackedObjectCollection<LinuxKernelQuickDebugPreset>("QuickDebugPresets", ".kquickdbg", p => p.Name);
		public bool Save() { return Manager.Save(this, MessageDialogs.LogError); }
		/// <summary>
		/// A preset with no name displays as "&lt;new preset&gt;".
		/// </summary>
		public override string ToString() { return Name ?? "<new preset>"; }
	}
}
