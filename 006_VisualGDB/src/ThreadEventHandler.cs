/// <summary>
/// Callback taking a GdbSession, a numeric thread ID and a group ID string.
/// </summary>
public delegate void ThreadEventHandler(GdbSession session, int threadId, string groupId);
