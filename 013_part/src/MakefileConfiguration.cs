/*
 * Exposes a Visual C++ configuration as a GalleRio makefile configuration, backed by the NMake
 * tool that the constructor looks up by name in the Tools collection. The second constructor
 * copies the build, rebuild and clean commands, the output, the include paths and the preprocessor
 * definitions from another makefile configuration. Each setter turns null into an empty string
 * before storing it on the tool.
 */
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.VCProjectEngine;
using System;

class MakefileConfiguration: VCConfigurationWrapper, GalleRio.IMakeConfiguration
{
	private Microsoft.VisualStudio.VCProjectEngine.VCNMakeTool _nmakeTool;

	public MakefileConfiguration(Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg)
		: base(cfg)
	{
		_nmakeTool = (Microsoft.VisualStudio.VCProjectEngine.VCNMakeTool)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)cfg.Tools).Item("VCNMakeTool");
	}

	/// <summary>
	/// A null source leaves the tool's values untouched. BuildCommand is assigned first, and it
	/// throws when the tool lookup found nothing, so nothing else is written in that case.
	/// </summary>
	public MakefileConfiguration(Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg, GalleRio.IMakeConfiguration ex)
		: this(cfg)
	{
		if (ex != null)
		{
			BuildCommand = ex.BuildCommand;
			RebuildCommandLine = ex.RebuildCommandLine;
			CleanCommand = ex.CleanCommand;
			MainExecutable = ex.MainExecutable;
			IncludePaths = ex.IncludePaths;
			PreprocessorDefinitions = ex.PreprocessorDefinitions;
		}
	}

	public override GalleRio.IMakeConfiguration ConvertToMakefileConfiguration() { return this; }

	public String BuildCommand { get { return _nmakeTool.BuildCommandLine; } set { if (_nmakeTool == null) throw new NullReferenceException("NMake tool not available for current configuration"); if (value == null) value = ""; _nmakeTool.BuildCommandLine = value; } }
	public String CleanCommand { get { return _nmakeTool.CleanCommandLine; } set { if (value == null) value = ""; _nmakeTool.CleanCommandLine = value; } }
	public String MainExecutable { get { return _nmakeTool.Output; } set { if (value == null) value = ""; _nmakeTool.Output = value; } }
	public String RebuildCommandLine { get { return _nmakeTool.ReBuildCommandLine; } set { if (value == null) value = ""; _nmakeTool.ReBuildCommandLine = value; } }
	/// <summary>
	/// Unlike the other getters, this one returns an empty string when no NMake tool was found,
	/// rather than reading from it.
	/// </summary>
	public String IncludePaths { get { if (_nmakeTool == null) return ""; return _nmakeTool.IncludeSearchPath; } set { if (value == null) value = ""; _nmakeTool.IncludeSearchPath = value; } }
	public String ForcedIncludes { get { return _nmakeTool.ForcedIncludes; } set { if (value == null) value = ""; _nmakeTool.ForcedIncludes = value; } }
	public String PreprocessorDefinitions { get { return _nmakeTool.PreprocessorDefinitions; } set { if (value == null) value = ""; _nmakeTool.PreprocessorDefinitions = value; } }
}
