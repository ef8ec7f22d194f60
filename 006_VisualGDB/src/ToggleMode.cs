/// <summary>
/// Two-state flag enum: Disabled is zero and Enabled is the single bit one.
/// </summary>
[System.Flags]
public enum ToggleMode : int {
    Disabled = 0,
    Enabled = 1,
}
