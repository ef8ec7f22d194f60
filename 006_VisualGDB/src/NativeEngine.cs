/// <summary>
/// The entry of the native regular expression library: makes a compiled pattern, or null when
/// the library cannot take the expression. The library is not here and nothing sets
/// SerializableRegex.NativeRegexEngine, so patterns run on the managed engine.
/// </summary>
public interface NativeEngine
{
	IArchiveReader TryCreate(string expression, ToggleMode mode);
}
