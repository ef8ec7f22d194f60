using System;

/// <summary>
/// A host's busy state: Begin shows it, and disposing the returned object ends that use of it.
/// </summary>
public interface IBusyIndicator
{
    IDisposable Begin();
}
