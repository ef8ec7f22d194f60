/*
 * Carries a CMake failure to event handlers, together with the CMake version text and a
 * compatibility-mode flag derived from it.
 */
using System;

public class CMakeErrorEventArgs : EventArgs
{
    public readonly Exception Exception;
    public readonly bool IsCompatibilityMode;
    public readonly string Version;

    public CMakeErrorEventArgs(Exception error, string versionString, bool forceReconfigure)
    {
        Exception = error;
        // Compatibility mode needs a known version; "3.5" ranking below "3.8" gives true, and a
        // null version gives false even when forceReconfigure is set.
        IsCompatibilityMode = versionString != null && (VersionComparer.Compare(versionString, "3.8", false) < 0 || forceReconfigure);
        Version = versionString ?? "???";
    }
}
