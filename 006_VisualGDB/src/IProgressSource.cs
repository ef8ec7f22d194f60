using System;

/// <summary>
/// Configuration set that raises a Progress event carrying ItemEventArgs.
/// </summary>
public interface IProgressSource : BuildConfigurationSet
{
    event EventHandler<ItemEventArgs> Progress;
}
