/*
 * Build step host that also reports whether it is read-only.
 */
using System;

internal interface IStepHostWithFlag : IBuildStepHost, IResourceHolder, IDisposable {
    bool IsReadOnly { get; }
}
