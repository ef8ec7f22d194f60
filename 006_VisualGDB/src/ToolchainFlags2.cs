/*
 * Turns an optional sysroot subpath and extra flags into one compiler flag string, either against
 * a given sysroot directory or against CMake's CMAKE_SYSROOT variable, and returns null when
 * neither applies.
 */
using MeldeTia.Tools;
using System;



public struct ToolchainFlags2
{
    public string SysrootPath;
    public string ExtraFlags;

    public string BuildFlags(ToolchainVariables kind, string sysrootDir)
    {
        string result = "";

        // For example, sysrootDir "C:/tc" and SysrootPath "arm\sys" give
        // --sysroot="C:/tc/arm/sys".
        if ((kind & ToolchainVariables.includeSysroot) != 0 && SysrootPath != null)
            result += " --sysroot=\"" + sysrootDir + "/" + SysrootPath.Replace('\\', '/') + "\"";

        if ((kind & ToolchainVariables.includeAddCxxFlags) != 0 && !string.IsNullOrEmpty(ExtraFlags))
            result += " " + ExtraFlags;

        result = result.Trim();
        if (result == "")
            return null;
        return result;
    }

    public string GetCMakeFlags()
    {
        string result = "";

        if (SysrootPath != null)
            result += " --sysroot=\"${CMAKE_SYSROOT}\"";
        if (!string.IsNullOrEmpty(ExtraFlags))
            result += " " + ExtraFlags;

        result = result.Trim();
        if (result == "")
            return null;
        return result;
    }
}
