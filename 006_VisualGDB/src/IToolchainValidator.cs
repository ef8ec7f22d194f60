/*
 * Named validator that checks a toolchain against a build host and a target host, and creates
 * file-transfer settings.
 */
using VisualGDB.Wizard.Toolchains;

internal interface IToolchainValidator : IToolFlagsResolver
{
    bool IsCompatible(TargetController buildHost, TargetController targetHost, ToolchainDefinition toolchain);
    string Name { get; }
    IFileTransferSettings Create();
}
