/*
 * Disposable build-step host that maps a configuration's toolchains from a source key to a target
 * key.
 */
using System;
using BSPEngine;

internal interface IToolchainMapper : IBuildStepHost, IResourceHolder, IDisposable
{
    void MapToolchains(IProjectConfiguration configuration, ToolchainKey source, ToolchainKey target);
}
