/*
 * Wraps the NMake tool of a configuration so its build, clean and rebuild commands, output and
 * IntelliSense settings can be read and written. The second constructor can seed a new wrapper
 * from another makefile configuration.
 */
using System;
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;

internal class MakefileConfiguration : ConfigurationAdapter, GalleRio.IMakeConfiguration
{
	VCNMakeTool nmake;

	public MakefileConfiguration(VCConfiguration c) : base(c) { nmake = (VCNMakeTool)((IVCCollection)c.Tools).Item("VCNMakeTool"); }
	/// <summary>
	/// Chains to the first constructor so nmake is set before the setters run. When orig is given,
	/// build, rebuild and clean commands, output, include paths and defines are copied; a null orig
	/// leaves the tool unchanged.
	/// </summary>
	public MakefileConfiguration(VCConfiguration c, GalleRio.IMakeConfiguration orig) : this(c)
	{
		if (orig != null)
		{
			BuildCommand = orig.BuildCommand;
			RebuildCommandLine = orig.RebuildCommandLine;
			CleanCommand = orig.CleanCommand;
			MainExecutable = orig.MainExecutable;
			IncludePaths = orig.IncludePaths;
			PreprocessorDefinitions = orig.PreprocessorDefinitions;
		}
	}

	public override IMakeConfiguration ConvertToMakefileConfiguration() { return this; }

	/// <summary>
	/// Setters store null as an empty string; only this setter checks for a missing NMake tool, and
	/// only IncludePaths' getter returns an empty string for one.
	/// </summary>
	public string BuildCommand { get { return nmake.BuildCommandLine; } set { if (nmake == null) throw new NullReferenceException("NMake tool not available for current configuration"); if (value == null) value = ""; nmake.BuildCommandLine = value; } }
	public string CleanCommand { get { return nmake.CleanCommandLine; } set { if (value == null) value = ""; nmake.CleanCommandLine = value; } }
	public string MainExecutable { get { return nmake.Output; } set { if (value == null) value = ""; nmake.Output = value; } }
	public string RebuildCommandLine { get { return nmake.ReBuildCommandLine; } set { if (value == null) value = ""; nmake.ReBuildCommandLine = value; } }
	public string IncludePaths { get { if (nmake != null) return nmake.IncludeSearchPath; return ""; } set { if (value == null) value = ""; nmake.IncludeSearchPath = value; } }
	public string ForcedIncludes { get { return nmake.ForcedIncludes; } set { if (value == null) value = ""; nmake.ForcedIncludes = value; } }
	public string PreprocessorDefinitions { get { return nmake.PreprocessorDefinitions; } set { if (value == null) value = ""; nmake.PreprocessorDefinitions = value; } }
}
