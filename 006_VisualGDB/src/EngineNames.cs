/// <summary>
/// Holds the engine core name as a compile-time constant string.
/// </summary>
internal class EngineNames
{
    public const string CppEngineCoreName = "CppEngineCoreK";
}
