/// <summary>
/// The state a message channel carries between sending a unit and receiving into a session.
/// </summary>
public class ChannelContext
{
}
