/// <summary>
/// Console color choice; Default is zero, so an unset field reads as Default.
/// </summary>
public enum ConsoleColorMode : int {
    Default = 0,
    Light = 1,
    Dark = 2,
}
