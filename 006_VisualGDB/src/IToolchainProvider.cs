/*
 * Toolchain source with a display name, install path and id, making definitions from a resource
 * name.
 */
using VisualGDB.Wizard.Toolchains;

internal interface IToolchainProvider {
    string GetDisplayName();
    ToolchainDefinition CreateDefinition(string resName);
    string InstallPath { get; }
    string ToolchainId { get; }
}
