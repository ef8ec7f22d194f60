using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The per-configuration state object of an embedded project that its property pages fill in
/// and its subsystem reads back: a toolchain chosen for this configuration only (null keeps the
/// project's own toolchain), extra model properties keyed by name (e.g. "ld.script") and the
/// frameworks the project references with their configuration.
/// </summary>
internal class ConfigurationModel : ToolchainDescriptorHolder, IFrameworkConfiguration
{
	public ManagedToolchain QuickToolchainOverride;
	public Dictionary<string, object> Properties;

	/// <summary>The referenced frameworks and their configuration; null keeps the project's own.</summary>
	public ConfiguredFrameworkSet Frameworks { get; set; }

	/// <summary>Framework sets kept per configuration name, for projects that set them apart.</summary>
	public Dictionary<string, ConfiguredFrameworkSet> Configurations { get; set; }
}
