using System;

public partial class GcovDetacher
{
    /// <summary>
    /// How DetachObjects treats the objects: IncrementalBuild skips an object whose detached data
    /// file is at least as new as it; RestoreGcovCheck collects the hashes of the coverage
    /// sections so that the objects can be rewritten with them.
    /// </summary>
    [Flags]
    public enum Options
    {
        None = 0,
        IncrementalBuild = 1,
        RestoreGcovCheck = 2,
    }
}
