/*
 * A disposable resource holder that makes a source path mapper from variables, a debug session
 * from launch options and a settings page, and maps source directories.
 */
using System;

internal interface IProjectDeployer : IResourceHolder, IDisposable
{
	string InfoText { get; }
	SourcePathMapper CreateSourceMapper(VariableManager variables);
	ISessionController CreateDebugSession(ProjectContext4 context, VisualGDB.GDBSessionLaunchOptions options);
	void MapSourceDirectory(VisualGDBProjectHelpers.SourceDirMapping mapping);
	ProjectSettingsContext CreateSettingsPage(ProjectContext3 project, IBuildContext2 buildContext, IToolchainConfigurator configurator, object state);
	string ExtraInfo { get; }
}
