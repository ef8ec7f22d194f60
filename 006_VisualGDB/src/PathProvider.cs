/*
 * Adds linker script path lookup for a project context to build-step hosting, resource holding and
 * disposal.
 */
using System;

internal interface PathProvider : IBuildStepHost, IResourceHolder, IDisposable
{
	string GetLinkerScriptPath(ProjectContext4 context);
}
