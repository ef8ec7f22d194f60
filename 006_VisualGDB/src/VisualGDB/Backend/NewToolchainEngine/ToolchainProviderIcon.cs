/*
 * Chooses the icon shown for a toolchain provider entry.
 */
namespace VisualGDB.Backend.NewToolchainEngine
{
	public enum ToolchainProviderIcon
	{
		OpenFile,
		Download,
		Cygwin,
		Windows,
	}
}
