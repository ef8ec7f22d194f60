/*
 * Kinds of base location for an auto-discovered directory, starting with Invalid.
 */
using GalleRio.CppEngine;

namespace GalleRio.CppEngine
{
	public enum AutoDiscoveredDirectoryType
	{
		Invalid,
		RelativeToProject,
		GenericAbsoluteOrFromAppdata,
		FromSysroot, 
		FromToolchainDirectory,
		RemoteURL
	}
}
