using System;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel.SeparateDebugInfo.Indexing;
using VisualTTY;

internal static class RaspbianPackageResolver
{
	public static IKernelBuildTask ResolveRaspbianSource(string section)
	{
		// Sections without the prefix return null so other resolvers can handle them; an extra ':'
		// selects the architecture, e.g. "com.dravidor.raspbian::arm64" gives "arm64", otherwise
		// "arm" is used.
		if (section?.StartsWith("com.dravidor.raspbian:") != true)
			return null;
		var arch = section.Substring("com.dravidor.raspbian:".Length);
		if (arch.StartsWith(":"))
			return new RaspbianMagicSectionWithArchitecture(arch.Substring(1));
		return new RaspbianMagicSectionWithArchitecture("arm");
	}

	public static readonly string[] KernelBuildTargets = new string[] { "olddefconfig", "prepare", "scripts" };
}
