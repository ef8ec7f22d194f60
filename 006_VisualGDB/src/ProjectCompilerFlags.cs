/*
 * Holds parsed compiler flags with their language, enabled state and toolchain, and turns them
 * into a cache key.
 */
using MeldeTia.Tools;
using GalleRio.CppEngine;

class ProjectCompilerFlags : CflagsParser
{
    public CompilerFlagsForJalsaVio JalsaVioFlags;
    public bool IsCxx, IsEnabled;

    public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain Toolchain;

    public string Arguments => string.Join(" ", n.ArraySelect(x => x.f));

    public ProjectCompilerFlags(CFLAGSFilters filter = null) : base(filter) { }


    /// <summary>
    /// The toolchain ID is null if Toolchain or any step of its chain is null.
    /// </summary>
    public VisualGDB.Backend.AdvancedProjectHelpers.ImplicitFlagCache.GCCArgumentsKey CacheKey =>
            new VisualGDB.Backend.AdvancedProjectHelpers.ImplicitFlagCache.GCCArgumentsKey
                {IsCXX = IsCxx, Arguments = Arguments, ToolchainOverride = Toolchain?.BSPToolchain?.Toolchain?.ToolchainID};
}
