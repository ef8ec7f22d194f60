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
using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// A build settings page as the path mapping of its include directories sees it: the toolchain
/// chosen on the page and the compiler and linker flags that may name a sysroot.
/// </summary>
internal interface IBuildPropertyPageHost
{
	IEnumerable<string> AllCompilerAndLinkerFlagsRelatedToSysroot { get; }
	ManagedToolchain SelectedToolchain { get; }
}
