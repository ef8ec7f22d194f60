/// <summary>
/// Four connection states, with Disconnected as zero and so as the enum's default value.
/// </summary>
public enum ConnectionState : int {
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Failed = 3,
}
