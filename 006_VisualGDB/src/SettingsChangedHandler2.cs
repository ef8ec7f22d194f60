/// <summary>
/// Handler signature that receives a GdbSession and returns no result.
/// </summary>
public delegate void SettingsChangedHandler2(GdbSession session);
