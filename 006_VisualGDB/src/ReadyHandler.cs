/// <summary>
/// Raised once by a channel stream when the remote side has finished sending (end of data).
/// </summary>
public delegate void ReadyHandler(object sender);
