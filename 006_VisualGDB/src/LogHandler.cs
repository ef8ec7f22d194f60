/// <summary>
/// Receives a message of a background engine; isError marks error output.
/// </summary>
public delegate void LogHandler(string message, bool isError);
