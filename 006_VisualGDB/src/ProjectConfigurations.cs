/*
 * Declares the project configuration model as nested plain-data classes. ProjectSettingsBase
 * derives from ProjectModel.TargetHost. ConfigurationBase adds an owner target, an enabled flag
 * and a file list. The embedded branch adds toolchain and framework settings, which the
 * standalone, loaded, managed and test variants extend. Marker, index and header variants add
 * nothing of their own, and LinkedConfiguration adds a name and a file to HeaderConfiguration.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Backend;
using MeldeTia.Tools.Serialization;
using MeldeTia.Tools;
using MeldeTia.Tools.Interaction;
using VisualGDB.CodeCompiler;
using System.ComponentModel;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Simulation;
using BSPEngine;
using VisualGDB.TestEngine;
using VisualGDB.Backend.Embedded;
using VisualGDB.TestEngine;
static class ProjectConfigurations
{
public abstract class ProjectSettingsBase: ProjectModel.TargetHost
{
}
public abstract class ConfigurationBase: ProjectConfigurations.ProjectSettingsBase
{
public ProjectModel.BuildTarget ConfigOwner;
public bool IsEnabled;
public SourceFileEntry2[] ConfigFiles;
}
public class EmbeddedConfiguration: ProjectConfigurations.ConfigurationBase
{
public string ToolchainName;
public VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType FrameworkType;
public BSPEngine.EmbeddedFramework FrameworkDefinition;
public string FrameworkPath;
}
public class StandaloneConfiguration: ProjectConfigurations.EmbeddedConfiguration
{
public string StandaloneName;
/// <summary>
/// Sets FrameworkType to StandaloneEFP at construction. It stays a public field, so later code can
/// still change it.
/// </summary>
public StandaloneConfiguration(){base.FrameworkType = VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.StandaloneEFP;}
}
public class LoadedConfiguration: ProjectConfigurations.EmbeddedConfiguration
{
public string DeviceName;
public BSPEngine.LoadedBSP LoadedBsp;
public BSPEngine.LoadedBSP.LoadedMCU LoadedMcu;
public string BspPath;
public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain Toolchain;
public bool IsDummy;
/// <summary>
/// Prefers the user-friendly name of the expanded MCU. It falls back to DeviceName when LoadedMcu,
/// its ExpandedMCU or that name is null.
/// </summary>
public string DisplayName{get{return this.LoadedMcu?.ExpandedMCU?.UserFriendlyName ?? this.DeviceName;}}
/// <summary>
/// False for both a null and an empty BspPath.
/// </summary>
public bool HasBspPath{get{return !string.IsNullOrEmpty(this.BspPath);}}
public string[] IncludePaths;
/// <summary>
/// Starts as an empty list, so dependencies can be added without a null check. IncludePaths, by
/// contrast, starts as null.
/// </summary>
public System.Collections.Generic.List<ProjectModel.BuildTarget> Dependencies = new System.Collections.Generic.List<ProjectModel.BuildTarget>();
public string OutputPath;
}
public class ManagedConfiguration: ProjectConfigurations.LoadedConfiguration
{
public string DisplayUnname;
public string ManagedName;
public string ManagedPath;
}
public class TestConfiguration: ProjectConfigurations.EmbeddedConfiguration, IOrderedEntity
{
public VisualGDB.TestEngine.TestFrameworkDefinition TestFramework;
public string TestName;
/// <summary>
/// The place of the test configuration among the others (IOrderedEntity): always -1, so its
/// targets come before those of configurations without an order (0).
/// </summary>
public System.Nullable<int> Order{get{return new System.Nullable<int>(-1);}}
}
public class FileConfiguration2: ProjectConfigurations.ConfigurationBase
{
public ProjectModel.BuildTarget SourceFile;
public string FileName;
public string FileDirectory;
public bool IsReadOnly;
}
public class BasicConfiguration: ProjectConfigurations.ConfigurationBase
{
}
public class MarkerConfiguration: ProjectConfigurations.ProjectSettingsBase
{
}
public class IndexConfiguration: ProjectConfigurations.ProjectSettingsBase
{
}
public class HeaderConfiguration: ProjectConfigurations.ProjectSettingsBase
{
}
public class LinkedConfiguration: ProjectConfigurations.HeaderConfiguration
{
public string LinkedName;
public ProjectModel.BuildTarget LinkedFile;
}
}
