/*
 * Exposes a Visual C++ configuration as a GalleRio MSBuild configuration. The constructor fetches
 * the compiler tool, the linker tool and the debug settings once. Every property then reads from
 * or writes to one of those three objects, with no copy kept here.
 */
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.VCProjectEngine;
using System;

class MSBuildConfiguration: VCConfigurationWrapper, GalleRio.IMSBuildConfiguration
{
	private Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool _compileTool;
	private Microsoft.VisualStudio.VCProjectEngine.VCLinkerTool _linkerTool;
	private Microsoft.VisualStudio.VCProjectEngine.VCDebugSettings _debugSettings;

	public MSBuildConfiguration(Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg)
		: base(cfg)
	{
		// The Tools collection is indexed by tool name and the result is cast directly, so an item
		// of another type under that name throws InvalidCastException.
		_compileTool = (Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)cfg.Tools).Item("VCCLCompilerTool");
		_linkerTool = (Microsoft.VisualStudio.VCProjectEngine.VCLinkerTool)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)cfg.Tools).Item("VCLinkerTool");
		_debugSettings = (Microsoft.VisualStudio.VCProjectEngine.VCDebugSettings)cfg.DebugSettings;
	}

	/// <summary>
	/// Overrides the base conversion, which changes the configuration type and builds a new
	/// wrapper; this object already wraps an MSBuild configuration.
	/// </summary>
	public override GalleRio.IMSBuildConfiguration ConvertToMSBuildConfiguration() { return this; }

	public String IncludeDirectories { get { return _compileTool.AdditionalIncludeDirectories; } set { _compileTool.AdditionalIncludeDirectories = value; } }
	public String PreprocessorMacros { get { return _compileTool.PreprocessorDefinitions; } set { _compileTool.PreprocessorDefinitions = value; } }
	public String AdditionalDependencies { get { return _linkerTool.AdditionalDependencies; } set { _linkerTool.AdditionalDependencies = value; } }
	public String AdditionalLibraryDirectories { get { return _linkerTool.AdditionalLibraryDirectories; } set { _linkerTool.AdditionalLibraryDirectories = value; } }

	/// <summary>
	/// Linker debug information is switched on in both cases. Debug gets edit-and-continue format
	/// with optimization disabled, and anything else gets plain debug format with full
	/// optimization.
	/// </summary>
	public void SetBasicSettings(bool isDebugConfiguration)
	{
		_linkerTool.GenerateDebugInformation = true; 
		_compileTool.DebugInformationFormat = isDebugConfiguration ? Microsoft.VisualStudio.VCProjectEngine.debugOption.debugEditAndContinue : Microsoft.VisualStudio.VCProjectEngine.debugOption.debugEnabled;
		_compileTool.Optimization = isDebugConfiguration ? Microsoft.VisualStudio.VCProjectEngine.optimizeOption.optimizeDisabled : Microsoft.VisualStudio.VCProjectEngine.optimizeOption.optimizeFull;
	}

	public string DebugDirectory { get { return _debugSettings.WorkingDirectory; } set { _debugSettings.WorkingDirectory = value; } }
}
