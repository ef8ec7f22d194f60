/*
 * Connects MSBuild-based building to the backend. Resolve wraps a project's
 * MSBuildSubsystemSettings in an EmbeddedTarget host for the given session. ApplyProjectInfo takes
 * the target path from the native project configuration whose name matches the project, and
 * GetSettings supplies three fixed checks.
 */
using System;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.MSBuild;

class MSBuildSubsystem2 : IRequestHandler, IValueConverter2, IProjectInfoApplier, IProjectSettingsProvider
{
	public const string MSBuildSettingsTypeName = "com.visualgdb.build.msbuild";

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		// The as-cast yields null both for build settings of another type and for missing
		// settings, so either case ends in the exception below.
		var settings = project.ProjectConfiguration.Build as MSBuildSubsystemSettings;
		if (settings == null)
			throw new Exception("Invalid VisualKernel settings - expected " + typeof(MSBuildSubsystemSettings).Name);
		return new EmbeddedTarget(project, settings, session);
	}

	public string Name => MSBuildSettingsTypeName;
	public Type[] SupportedTypes { get { return new[] { typeof(MSBuildSubsystemSettings) }; } }
	public Type TargetType { get { return null; } }
	/// <summary>
	/// The argument is ignored, and every call returns new default settings.
	/// </summary>
	public object Convert(object ext) { return new MSBuildSubsystemSettings(); }
	public string Description { get { return "VisualKernel will seamlessly integrate with Visual Studio and use the integrated MSBuild system."; } }

	public override string ToString()
	{
		return "MSBuild";
	}

	public void ApplyProjectInfo(DebugInfoCollector collector, IDELevelProjectInfoForBuilding projectInfo)
	{
		// The configuration is matched on its platform-qualified name against the project's kind.
		// A null anywhere along this chain leaves targetPath null.
		var targetPath = collector.Project.NativeProject?.Configurations?.FirstOrDefault(c => c.NameIncludingPlatform == collector.Project.Kind.NameIncludingPlatform)?.ExpandMacros("$(TargetPath)");
		// A remaining "$(" means some macro was not expanded, so such a path is refused in the
		// same way as an empty one.
		if (string.IsNullOrEmpty(targetPath) || targetPath.Contains("$("))
			throw new Exception("Could not evaluate $(TargetPath) for " + collector.Project.DisplayName);
		projectInfo.TargetPath = targetPath;
	}

	public IPathMapper2[] GetSettings(VisualGDBProjectSettings2 attachedProject)
	{
		return new IPathMapper2[] { new MsBuildToolchainCheck(), new LinkerTool(), new Stm8BspCheck() };
	}
}
