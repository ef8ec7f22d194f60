/// <summary>
/// Runs for an open document buffer, given the document's moniker (its path).
/// </summary>
public delegate void BufferAction(string moniker);
