/*
 * Resolves tool flags from build and target hosts, a toolchain and starting flags, using a GUI
 * dispatcher.
 */
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

internal interface IToolFlagsResolver {
    ToolFlags ResolveFlags(TargetController buildHost, TargetController targetHost, ManagedToolchain toolchain, ToolFlags flags, IGuiDispatcher dispatcher);
}
