/// <summary>
/// Empty class with no members or behaviour of its own.
/// </summary>
public class EmptyMarker
{
}
