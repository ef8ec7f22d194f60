/// <summary>
/// Three log levels: None as zero, then Information and Warning.
/// </summary>
public enum LogLevel : int {
    None = 0,
    Information = 1,
    Warning = 2,
}
