/// <summary>
/// Sends a unit snapshot and receives into a session context, both under a channel context.
/// </summary>
public interface IMessageChannel
{
	ConnectionFlags2 Send(IUnitSnapshot snapshot, ChannelContext context);
	void Receive(ISessionContext session, ChannelContext context);
}
