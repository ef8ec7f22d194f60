/*
 * GUID strings for the debug engine, settings page and tool window; the settings page GUID is also
 * parsed.
 */
using System;

internal static class ProjectGuids
{
    public const string DebugEngineGuid = "8A980BAD-F6F6-473E-A4C1-1F8A86FD0B97";
    public const string SettingsPageGuid = "530D19AB-1E08-4372-85F9-E36BBC1EA6B4";
    public const string ToolWindowGuid = "39EF88DA-4F89-4B79-897C-7B641C146734";
    public static readonly Guid SettingsPageGuidValue = new Guid(SettingsPageGuid);
}
