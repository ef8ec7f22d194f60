using VisualGDB.LinuxKernel.SymbolInstallers;

/// <summary>
/// A kernel image package known to the target's package manager. PackageVersion is the kernel
/// release it carries, PackageID the package name without its version and Version the package
/// manager's version string. A default value (PackageID null) stands for no package.
/// </summary>
public struct KernelPackage
{
	public readonly StructuredVersion PackageVersion;
	public readonly string PackageID;
	public readonly string Version;
	public readonly string DebugPackageID;
	public readonly SymbolPackageMatch SymbolPackage;
	public readonly TraceFlags2 Flags;

	public KernelPackage(StructuredVersion packageVersion, string packageID, string version, string debugPackageID, SymbolPackageMatch symbolPackage, TraceFlags2 flags)
	{
		PackageVersion = packageVersion;
		PackageID = packageID;
		Version = version;
		DebugPackageID = debugPackageID;
		SymbolPackage = symbolPackage;
		Flags = flags;
	}

	/// <summary>
	/// The kernel flavor from the release suffix, e.g. "generic" for 5.4.0-42-generic; null when
	/// the release has no suffix.
	/// </summary>
	public string Flavor => PackageVersion.Suffix == null ? null : PackageVersion.ReleaseTag;

	public bool HasFlags(TraceFlags2 flags) => (Flags & flags) == flags;
}
