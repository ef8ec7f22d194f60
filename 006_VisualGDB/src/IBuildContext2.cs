using BSPEngine;

/// <summary>
/// What a project subsystem hands to the build step for one project: it works out the raw compiler
/// specs of a toolchain run in the given context.
/// </summary>
internal interface IBuildContext2
{
    RawGCCSpecs GetRawGccSpecs(ToolchainContext context);
}
