/// <summary>
/// A GDB debugging session as the extension interfaces hand it out.
/// </summary>
public interface IGDBSession
{
}
