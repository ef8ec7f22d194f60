using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// A build property page as the path mapper sees it: the toolchain chosen on the page and the
/// compiler and linker flags on it that name a sysroot.
/// </summary>
public interface IBuildPropertyPageHost
{
	IEnumerable<string> AllCompilerAndLinkerFlagsRelatedToSysroot { get; }

	ManagedToolchain SelectedToolchain { get; }
}
