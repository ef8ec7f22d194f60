/*
 * Toolchain and BSP identifiers and versions recorded for a project.
 */
using GalleRio;

namespace GalleRio
{
	public struct ProjectPackageInformation { public string ToolchainID, ToolchainVersion, BSP_ID, BSP_VERSION, InPlaceBSPSubdir, RelativeBSPPath; }
}
