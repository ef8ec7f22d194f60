/// <summary>
/// Internal launch modes numbered zero to three; these are not flags.
/// </summary>
internal enum LaunchMode : int {
    None = 0,
    First = 1,
    Second = 2,
    Third = 3,
}
