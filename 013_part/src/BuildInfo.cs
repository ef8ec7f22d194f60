using System;
using System.Linq;

class BuildInfo
{
	/// <summary>
	/// Copyright string for the assembly.
	/// </summary>
	public const string CopyrightNotice = "Copyright (c) 2012-2022 Dravidor Software Inc.";

	/// <summary>
	/// Company name for the assembly.
	/// </summary>
	public const string CompanyName = "Dravidor Software Inc.";

	/// <summary>
	/// Strong name key public key.
	/// </summary>
	public const string PublicKeyHex = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

	/// <summary>
	/// Product name.
	/// </summary>
	public const string ProductName = "VisualKernel";
	public const string VersionMajorMinor = "4.1";
	public const string InformationalVersion = "4.1";

	public const string PreReleaseLabel = null;

	/// <summary>
	/// Product version. Defined as a string to support letter based non-comparable versions.
	/// </summary>
	public const string ReleaseTag = "R3";

	/// <summary>
	/// Numeric product version.
	/// </summary>
	public const string AssemblyVersion = "4.1.103.1";

    public const string FileVersion = "4.1.103.1";

    /// <summary>
    /// The first three components of the numeric product version.
    /// </summary>
    public static string ShortVersion
    {
        get
        {
            var parts = AssemblyVersion.Split('.');
            if (parts.Length > 3)
                Array.Resize(ref parts, 3);
            return string.Join(".", parts);
        }
    }

	/// <summary>
	/// Major and minor packed into the top two bytes: 0x04 and 0x01 give 4.1, with the low 16 bits
	/// zero.
	/// </summary>
	public const int PackedVersion = 0x04010000;

	public const int LegacyPackedVersion = 0x04010000;

	public const int DefaultFlags = 0;

	public const string RevisionSuffix = ".0";

    public const string JalsaVioDefine = "__DRAVIDOR_JALSAVIO__";
}
