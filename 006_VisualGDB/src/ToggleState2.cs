/// <summary>
/// Two-state switch, with Off as 0 and On as 1.
/// </summary>
public enum ToggleState2
{
    Off = 0,
    On = 1,
}
