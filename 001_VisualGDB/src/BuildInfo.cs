/*
 * Holds compile-time constants for the build's version strings, flag values, release tag and
 * public key, plus one computed property that derives a shorter version string from the full one.
 */
using System;
using System.Linq;

internal class BuildInfo
{
    public const string Company = "Dravidor Software Inc.";
    public const string Copyright = "Copyright (c) 2012-2022 Dravidor Software Inc.";
    public const int BuildFlags = 67174400;
    public const string ProductName = "VisualKernel";
    public const string PublicKeyToken = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";
    public static string ShortVersion
    {
        get 
        {
            string[] patchPos = "4.1.103.1".Split('.');
            if (patchPos.Length > 3)
                Array.Resize(ref patchPos, 3);
            return string.Join(".", patchPos);
        }
    }
    public const string ProductBaseVersion = "4.1";
    public const string AssemblyFileVersion = "4.1";
    public const string ReleaseSuffix = null;
    public const string ReleaseTag = "R3";
    public const string AssemblyVersion = "4.1.103.1";
    public const string FullVersion = "4.1.103.1";
    /// <summary>
    /// Holds the same value as BuildFlags.
    /// </summary>
    public const int BuildFlagsMask = 67174400;
    public const int BuildNumber = 0;
    public const string VersionSuffix = ".0";
    public const string JalsaVioMarker = "__DRAVIDOR_JALSAVIO__";
}
