/*
 * Deserialised kernel build rules: blacklisted sources, platform definitions, kconfig patches and
 * a BuiltKernelFiles string. All callers read them through one static LazyFile over
 * LinuxKernel.xml.
 */
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using VisualGDBExtensibility;

namespace VisualGDB.LinuxKernel
{
	public class LinuxKernelRules
	{
		static readonly LazyFile<LinuxKernelRules> _Instance = new LazyFile<LinuxKernelRules>(new string[] { "LinuxKernel.xml" });
		public static LinuxKernelRules CachedInstance { get { return _Instance.Value; } }

		public BlacklistedKernelSourceFile[] BlacklistedKernelSources;
		public LinuxKernelPlatform[] RaspberryPiPlatforms;
		public KConfigPatch[] KConfigPatches;
		public string BuiltKernelFiles;

		public struct LinuxKernelPlatform
		{
			public string MachineName;
			public string KernelArch;
			/// <summary>
			/// Joins the parts into one environment string; KernelBuildEnv "V=1", arch "arm" and
			/// prefix "arm-linux-gnueabihf-" give "V=1 ARCH=arm
			/// CROSS_COMPILE=arm-linux-gnueabihf-", and a null part becomes empty.
			/// </summary>
			public string FullKernelBuildEnv { get { return KernelBuildEnv + " ARCH=" + KernelArch + " CROSS_COMPILE=" + CrossCompilerPrefix; } }
			public PackageReferences CrossCompilerPackages;
			public string CrossCompilerPrefix;
			public string KernelBuildEnv;
		}

		public struct KConfigPatch
		{
			public string Keys;
			public MeldeTia.SerializableRegex OldValueRegex;
			public string OldValue;
			public bool TriggerWhenDifferent;
			public string NewValue;
		}

		public struct PackageReferences
		{
			public string Apt;
			public string Yum;
		}
	}
}
