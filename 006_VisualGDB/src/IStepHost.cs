/*
 * Build step host that resolves a step for a context and returns an error text through out.
 */
using System;

internal interface IStepHost : IBuildStepHost, IResourceHolder, IDisposable {
    string ResolveStep(ProjectContext4 context, bool forBuild, out string error);
}
