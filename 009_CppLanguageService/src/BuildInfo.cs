using System;

/// <summary>
/// Encapsulation of the module's version information.
/// </summary>
internal class BuildInfo
{
	#region Dravidor LanguageServices Information

	/// <summary> Copyright information of the product. </summary>
	public const string Copyright = @"Copyright (c) 2012-2022 Dravidor Software Inc.";

	/// <summary> Information about company where module was created.</summary>
	public const string Company = @"Dravidor Software Inc.";

	/// <summary> Public key used when creating the strong name for the assembly. </summary>
	public const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";

	/// <summary>
	/// Product name string for the module; it appears alongside the version constants below.
	/// </summary>
	public const string ProductName = "VisualKernel";

	public const string MajorMinorVersion = "4.1";

	public const string AssemblyVersion = "4.1";

	/// <summary>
	/// Typed string constant whose value is null, usable where a constant expression of type string
	/// is required.
	/// </summary>
	public const string NullValue = null;

	public const string ReleaseTag = "R3";

	/// <summary>Long version number, for example for Add-In.</summary>
	public const string FullVersion = "4.1.103.1";

	public const string InformationalVersion = "4.1.103.1";

	/// <summary>
	/// Build and package flags carry the same value; keep them in step if either changes.
	/// </summary>
	public const int BuildFlags = 67174400;

	public const int PackageFlags = 67174400;

	public const int NoFlags = 0;

	public const string BuildSuffix = ".0";

	public const string JalsaVioDefine = "__DRAVIDOR_JALSAVIO__";

	/// <summary>Omits the last part of the product version that is usually the build.</summary>
	public static string ThreePartVersion
	{
		get
		{
			string[] parts = FullVersion.Split(new char[] { '.' });
			// Array.Resize to 3 drops every part after the third, so a five-part version also
			// yields three parts.
			if (parts.Length > 3)
				Array.Resize(ref parts, 3);
			return string.Join(".", parts);
		}
	}
	#endregion
}
