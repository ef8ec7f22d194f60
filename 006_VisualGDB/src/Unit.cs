/// <summary>
/// The result of an operation that gives back no value.
/// </summary>
public struct Unit
{
}
