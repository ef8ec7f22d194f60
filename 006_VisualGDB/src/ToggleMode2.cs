/// <summary>
/// Internal two-state mode: Disabled is zero, Enabled is one.
/// </summary>
internal enum ToggleMode2
{
    Disabled = 0,
    Enabled = 1,
}
