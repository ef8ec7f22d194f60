/*
 * Takes build commands together with a scope built from a build request and a completion built for
 * that scope, and sets the build type and rebuild choice.
 */
using System;
using ZalmeZa.Commands;
using VisualGDB.ProjectEngine;

public interface IBuildCommandRunner : IDisposable
{
	void AddLine(BuildCommand command, IOperationCompletion completion, BuildScopeBase scope, CommandLineAction action = null);
	BuildScopeBase CreateContext(BuildRequest request);
	IOperationCompletion CreateSink(BuildScopeBase scope);
	void SetBuildType(VirtualProjectBuildType buildType, bool rebuild);
}
