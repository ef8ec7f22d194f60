/// <summary>
/// The key of the "CMake is missing" issue a project check reports: it holds nothing, so all keys
/// are equal and the issue is listed once however many projects report it.
/// </summary>
internal struct MissingCMakeKey
{
}
