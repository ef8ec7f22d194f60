/// <summary>
/// Two-state switch in which Off is zero, the default value.
/// </summary>
public enum ToggleState : int {
    Off = 0,
    On = 1,
}
