/*
 * Session over a configured device target that exposes its MCU, frameworks and configuration file
 * templates, and builds memory maps from linker scripts; it is disposable, so callers release it
 * when done.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

internal interface IBspSession : IBuildContext2, IStateHolder, IDisposable
{
    LoadedBSP.ConfiguredMCU Target
    {
        get;
    }

    AdvancedMemoryMap GetMemoryMap(LinkerScriptInfo linkerScript);

    IEnumerable<ConfigurationFileTemplate> GetConfigurationFiles();

    ConfiguredFrameworkSet Frameworks
    {
        get;
    }

    void Apply(Dictionary<string, string> values);
}
