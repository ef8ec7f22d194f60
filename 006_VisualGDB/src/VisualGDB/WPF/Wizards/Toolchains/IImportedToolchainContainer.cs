/*
 * Saves an imported toolchain, noting whether it was edited, and returns its key.
 */
using BSPEngine;

namespace VisualGDB.WPF.Wizards.Toolchains
{
	public interface IImportedToolchainContainer
	{
		ToolchainKey Save(bool toolchainEdited);
	}
}
