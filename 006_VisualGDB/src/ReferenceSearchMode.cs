/// <summary>
/// Which references of a symbol the native engine looks for (INativeProjectEngine.FindReferences).
/// The callers pass the numeric mode through from their own settings, so no mode is named on this
/// side; the value goes to the native side as a 4-byte integer.
/// </summary>
public enum ReferenceSearchMode : int
{
}
