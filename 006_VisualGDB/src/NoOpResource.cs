using System;

internal class NoOpResource : ComponentBase, IDisposable
{
    /// <summary>
    /// Ignores defaultValue; always succeeds and yields false.
    /// </summary>
    public bool TryReadFlag(bool defaultValue, out bool value) { value = false; return true; }
    public void Dispose() { }
    public void Flush() { }
    /// <summary>
    /// Output keeps whatever value the caller passed.
    /// </summary>
    public void Transform(string input, ref string output) { }
}
