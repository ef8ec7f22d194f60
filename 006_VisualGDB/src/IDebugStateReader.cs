/*
 * Adds to a toolchain configurator and state holder a lookup of linker inputs by configuration and
 * name.
 */
using System;

internal interface IDebugStateReader : IToolchainConfigurator, IStateHolder, IDisposable {
    LinkerInputs ReadValue(IProjectConfiguration configuration, string name);
}
