using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The embedded debug subsystem as the project property pages see it (found through
	/// ProjectContext3.TryGetGlobalData for projects debugged with embedded debug settings): it
	/// resolves the debug method the settings select for the device, and tells the CPU family of
	/// a toolchain.
	/// </summary>
	internal class DebugSubsystemHandle
	{
		/// <summary>
		/// The debug method the context's resolved embedded debug settings select, loaded for the
		/// given device (from the BSP's own methods, the installed debug packages that fit it and
		/// those the host adds) with its saved configuration; null when the settings select none,
		/// or no loaded method has that ID.
		/// </summary>
		public ConfiguredDebugMethod TryGetActiveDebugMethod(ProjectContext4 context, LoadedBSP.ConfiguredMCU mcu)
		{
			if (context == null || !(context.ProjectConfiguration.Debug is EmbeddedDebugSubsystemSettings settings) || mcu?.BSP == null)
				return null;
			var reference = settings.DebugMethod;
			if (string.IsNullOrEmpty(reference.ID))
				return null;

			IEnumerable<LoadedBSP.LoadedDebugMethod> methods = mcu.BSP.KnownDebugMethods.EnsureNotNull().Concat(HostHelpers.BspManager.GetDebugMethods(mcu.BSP));
			HostHelpers.AppServices.Session.LoadDebugMethods(mcu, ref methods);

			var method = methods?.FirstOrDefault(m => m?.Method?.ID == reference.ID);
			return method == null ? null : new ConfiguredDebugMethod(method, reference, m => new DebugMethodController(m));
		}

		/// <summary>
		/// ARM for a toolchain whose GNU target (or the target it is compatible with) is an ARM
		/// one ("arm-none-eabi", "arm-linux-gnueabihf", ...), else Other (also for no toolchain).
		/// </summary>
		public static TargetType2 GetTargetType(Toolchain toolchain)
		{
			bool IsArm(string target) => target != null && target.StartsWith("arm", StringComparison.OrdinalIgnoreCase);
			return toolchain != null && (IsArm(toolchain.GNUTargetID) || IsArm(toolchain.CompatibleTargetID)) ? TargetType2.ARM : TargetType2.Other;
		}
	}
}
