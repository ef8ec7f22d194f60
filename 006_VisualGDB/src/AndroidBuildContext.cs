/*
 * Carries the Android modules, tool flags and project path that CreateStep receives as a build
 * step's tag.
 */
using System.Collections.Generic;

using VisualGDB.Android;

public class AndroidBuildContext : ToolchainDescriptorHolder
{
	public List<AndroidModule> Modules;
	public AndroidApplicationToolFlags ToolFlags;
	public string ProjectPath;
}
