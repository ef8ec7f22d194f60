/*
 * Gives an MSBuild-based configuration typed access to its compiler, linker and debugger settings,
 * each held in a tool object fetched once when the wrapper is built.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;

internal class MSBuildConfiguration : ConfigurationAdapter, GalleRio.IMSBuildConfiguration
{
	VCCLCompilerTool cc;
	VCLinkerTool ld;
	VCDebugSettings dbg;

	public MSBuildConfiguration(VCConfiguration c) : base(c)
	{
		// Tools are looked up by their collection names.
		cc = (VCCLCompilerTool)((IVCCollection)c.Tools).Item("VCCLCompilerTool");
		ld = (VCLinkerTool)((IVCCollection)c.Tools).Item("VCLinkerTool");
		dbg = (VCDebugSettings)c.DebugSettings;
	}

	public override GalleRio.IMSBuildConfiguration ConvertToMSBuildConfiguration() { return this; }

	public string IncludeDirectories { get { return cc.AdditionalIncludeDirectories; } set { cc.AdditionalIncludeDirectories = value; } }
	public string PreprocessorMacros { get { return cc.PreprocessorDefinitions; } set { cc.PreprocessorDefinitions = value; } }
	public string AdditionalDependencies { get { return ld.AdditionalDependencies; } set { ld.AdditionalDependencies = value; } }
	public string AdditionalLibraryDirectories { get { return ld.AdditionalLibraryDirectories; } set { ld.AdditionalLibraryDirectories = value; } }
	/// <summary>
	/// Linker debug information is always switched on. With debug true this picks Edit-and-Continue
	/// debug format and no optimisation; with false it picks plain debug format and full
	/// optimisation.
	/// </summary>
	public void SetBasicSettings(bool debug) { ld.GenerateDebugInformation = true; cc.DebugInformationFormat = debug ? debugOption.debugEditAndContinue : debugOption.debugEnabled; cc.Optimization = debug ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull; }
	public string DebugDirectory { get { return dbg.WorkingDirectory; } set { dbg.WorkingDirectory = value; } }
}
