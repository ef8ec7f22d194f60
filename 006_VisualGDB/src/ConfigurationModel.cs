using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The per-configuration state object of an embedded project that its property pages fill in
/// and its subsystem reads back: a toolchain chosen for this configuration only (null keeps the
/// project's own toolchain) and extra model properties keyed by name (e.g. "ld.script").
/// </summary>
internal class ConfigurationModel : ToolchainDescriptorHolder
{
	public ManagedToolchain QuickToolchainOverride;
	public Dictionary<string, object> Properties;
}
