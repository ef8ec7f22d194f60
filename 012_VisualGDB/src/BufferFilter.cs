/// <summary>
/// Selects open document buffers by their moniker (path).
/// </summary>
public delegate bool BufferFilter(string moniker);
