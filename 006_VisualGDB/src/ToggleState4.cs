/// <summary>
/// Two-state toggle; Off takes zero implicitly and On is one.
/// </summary>
public enum ToggleState4
{
    Off,

    On = 1
}
