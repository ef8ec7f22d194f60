using System;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Builder;
using VisualGDB.ProjectEngine;
using VisualGDBExtensibility;

/// <summary>
/// The build, rebuild and clean the IDE runs for a project of this engine (the hierarchy's build
/// job): the output goes through a build log sink to the job, the build waits for a running load
/// of the code model and then runs in a build context made with the build information of the
/// configuration (as BuildRunner2 runs a command-line build); the up-to-date check is the
/// project's own.
/// </summary>
internal abstract partial class ProjectBase : BuildService
{
	/// <summary>One build run of the project: the clean, build or rebuild of BuildClientBase over the project's build context.</summary>
	class IdeBuildClient : BuildClientBase
	{
		public IdeBuildClient(VisualGDBProjectSettings2 settings, IDELevelProjectInfoForBuilding projectInfo, IBuildOutputSink output)
			: base(settings, projectInfo, output)
		{
		}
	}

	BuildSession BuildService.q3(IFormattedBuildLogLineSink output, VirtualProjectBuildType buildType, ManualResetEvent cancelEvent)
	{
		var requestType = buildType == VirtualProjectBuildType.Clean ? AdvancedBuildLogSinkRequestType.Clean : buildType == VirtualProjectBuildType.Rebuild ? AdvancedBuildLogSinkRequestType.Rebuild : AdvancedBuildLogSinkRequestType.Build;
		return new BuildSession { Output = new BuildLogSink(output, new BuildLogRequest(requestType, ProjectSettings2, ProjectFilePath), cancelEvent) };
	}

	/// <summary>The builds of these projects hold no lock: a build waits for a running load of the code model itself (WaitForCodeModel).</summary>
	Mutex BuildService.b3() => null;

	void BuildService.i1_2(VirtualProjectBuildType buildType, BuildConfiguration configuration, BuildSession session, ManualResetEvent cancelEvent, BuildLogger logger)
	{
		IFileSource source = GetConfiguration(configuration);
		// A build the project's tree asked for carries its request (a target, a file); the IDE's own builds have none.
		var args = logger?.Request ?? new BuildEventArgs { BuildType = buildType };
		bool built = false;
		try
		{
			WaitForCodeModel(buildType, source, session.Output, cancelEvent, args);
			using (var client = new IdeBuildClient(ProjectSettings2, GetBuildInfo(source, args), session.Output))
				built = client.RunBuild(buildType == VirtualProjectBuildType.Clean ? BuildMode.Clean : buildType == VirtualProjectBuildType.Rebuild ? BuildMode.Rebuild : BuildMode.Build);
		}
		catch (OperationCanceledException) when (cancelEvent.WaitOne(0))
		{
			throw new BuildCancelledException();
		}
		// As after a command-line build: pending messages are flushed, a failure with no error shown gets one.
		session.Output.SetBuildMode(buildType, built);
		if (built)
			return;
		// The job shows a cancelled build as such, not as a failure.
		if (cancelEvent.WaitOne(0))
			throw new BuildCancelledException();
		throw new Exception(buildType + " of " + System.IO.Path.GetFileNameWithoutExtension(ProjectFilePath) + " (" + source.Title + ") failed");
	}

	/// <summary>A check without output comes before no build (it is a query); the others come before a build.</summary>
	bool BuildService.a_4(bool silent, BuildConfiguration configuration) => IsUpToDate(!silent, GetConfiguration(configuration));
}
