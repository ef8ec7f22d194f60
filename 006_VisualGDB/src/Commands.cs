/*
 * A disposable build output sink that also accepts a ProjectContext4 through Apply.
 */
using System;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDB.ProjectEngine;

internal interface IProjectBuildSink : IBuildOutputSink, IDisposable
{
	void Apply(ProjectContext4 context);
}
