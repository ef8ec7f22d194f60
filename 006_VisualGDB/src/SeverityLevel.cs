/// <summary>
/// Error and Failure share the value 10, so the two names compare equal.
/// </summary>
public enum SeverityLevel : int {
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 10,
    Failure = 10,
    Critical = 12,
    Fatal = 13,
    Other = 15,
}
