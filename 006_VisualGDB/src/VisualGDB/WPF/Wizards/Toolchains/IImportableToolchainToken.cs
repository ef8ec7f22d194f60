/*
 * Imports a toolchain, and exposes its container and any existing definition file.
 */
using BSPEngine;

namespace VisualGDB.WPF.Wizards.Toolchains
{
	public interface IImportableToolchainToken
	{
		void ImportToolchain();

		IImportedToolchainContainer Toolchain { get; }
		string ExistingDefinitionFile { get; }
	}
}
