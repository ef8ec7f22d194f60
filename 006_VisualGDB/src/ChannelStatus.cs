/// <summary>
/// The state a native data channel reports with its statistics (IDataChannel.GetStatistics), as
/// the 32-bit value the native side writes. No state is named on this side: callers only pass the
/// value on.
/// </summary>
public enum ChannelStatus : int
{
}
