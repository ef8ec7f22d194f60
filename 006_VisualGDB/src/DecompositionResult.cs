using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// The code model a kernel project hands to the source indexer: the extra packages, the packages
/// keyed by their source paths, and how existing files are reattached.
/// </summary>
public class DecompositionResult
{
	public List<SourceIndexingPackage> AdditionalPackages;
	public Dictionary<string, SourceIndexingPackage> MappedPackagesBySourcePaths;
	public bool DontClearStaleErrors;
	public ExistingFileReattachingMode ReattachingMode;
}
