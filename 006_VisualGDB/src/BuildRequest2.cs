/// <summary>
/// What the edit manager of a CMake project asks of the next rebuild of the target model, once
/// pending target edits have been applied to a freshly loaded code model (ApplyTargetEdits).
/// The plain CMake model asks nothing (null); a subsystem that needs more hands its own kind,
/// e.g. the ESP-IDF component filter with the components added since the last load.
/// </summary>
internal abstract class BuildRequest2
{
}
