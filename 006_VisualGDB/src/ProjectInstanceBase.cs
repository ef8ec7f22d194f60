using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The build context of an external embedded project (one whose sources and build files come
/// from an outside framework, as ESP-IDF): the configured device, its memory map and the
/// compiler's built-in settings for it. Such projects pick their frameworks in their own build
/// files, so the context has no framework set and no configuration file templates.
/// </summary>
internal class ProjectInstanceBase : IBspSession
{
	protected readonly EmbeddedSubsystemBase Subsystem;
	protected readonly ProjectContext4 Context;

	public ProjectInstanceBase(EmbeddedSubsystemBase subsystem, LoadedBSP.ConfiguredMCU mcu, ProjectContext4 context)
	{
		Subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
		Target = mcu;
		Context = context;
	}

	/// <summary>The device with its configuration values; null when the project names none.</summary>
	public LoadedBSP.ConfiguredMCU Target { get; }

	/// <summary>
	/// The memory map from the given linker script; without one (or when it cannot be read) the
	/// map of the device definition.
	/// </summary>
	public AdvancedMemoryMap GetMemoryMap(LinkerScriptInfo linkerScript)
	{
		if (!linkerScript.IsValid)
			return Target?.ExpandedMCU?.GetEffectiveMemoryMap();
		return Subsystem.LoadMemoryMap(Target, linkerScript, Context);
	}

	public IEnumerable<ConfigurationFileTemplate> GetConfigurationFiles() => Enumerable.Empty<ConfigurationFileTemplate>();

	public ConfiguredFrameworkSet Frameworks => null;

	/// <summary>Sets configuration values of the device; a null value removes the entry.</summary>
	public void Apply(Dictionary<string, string> values)
	{
		if (values == null || Target == null)
			return;
		foreach (var kv in values)
		{
			if (kv.Value == null)
				Target.Configuration.Remove(kv.Key);
			else
				Target.Configuration[kv.Key] = kv.Value;
		}
	}

	/// <summary>
	/// Runs the toolchain's compiler with the device's compilation flags on top of the project's
	/// own flags and reads its built-in include directories and macros. Returns null when the
	/// toolchain has no compiler to run or the compiler fails.
	/// </summary>
	public virtual RawGCCSpecs GetRawGccSpecs(ToolchainContext context)
	{
		string gcc = context?.ManagedToolchain?.ComputedToolchain?.GCC;
		if (string.IsNullOrEmpty(gcc))
			return null;

		ToolFlags flags = context.ToolFlags ?? new ToolFlags();
		var deviceFlags = Target?.ExpandToolFlags(Target.ExpandedMCU?.CompilationFlags);
		if (deviceFlags != null)
			flags = flags.Merge(deviceFlags);

		return GCCSpecsDetector.DetectSpecs(new RunGCCWithEmptyInput(arguments => ProbeBase.RunTool(flags, gcc, arguments, null)), "c++", null);
	}

	/// <summary>The state is a copy of the device's configuration values.</summary>
	public object GetState() => Target == null ? null : new Dictionary<string, string>(Target.Configuration);

	/// <summary>Puts back configuration values taken with GetState.</summary>
	public void SetState(IBuildContext context, object state)
	{
		if (Target == null || !(state is Dictionary<string, string> values))
			return;
		Target.Configuration.Clear();
		foreach (var kv in values)
			Target.Configuration[kv.Key] = kv.Value;
	}

	public virtual void Dispose()
	{
	}
}
