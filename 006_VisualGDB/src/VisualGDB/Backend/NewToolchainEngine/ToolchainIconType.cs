/*
 * Chooses the icon for a toolchain by platform, with None as the default.
 */
namespace VisualGDB.Backend.NewToolchainEngine
{
	public enum ToolchainIconType
	{
		None,
		Windows,
		Cygwin,
		Linux,
		Embedded
	}
}
