/*
 * Holds constants for the product's identity and build, and derives a three-part version string
 * from the full version. Because they are const, these values are copied into any assembly that
 * references them when it is compiled.
 */
using System;

internal class ProductInfo
{
	public const string Copyright = "Copyright (c) 2012-2020 Dravidor OU";
	public const string Company = "Dravidor OU";
	public const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100459d8608b8c0f31e25d41c0cc17647a3cc2c1abff07411b71349302fca1520cd05a2929094d4bac22573457e9b94cd4160ce6deb4c048c0930ac001a99ce68de1c82dfbf5572c2e10e47ac04196731ac8f299492c9ad40e26b81382aef531cf52c57423967b60c532fd0deeb0405da6a3599d3d67f59ecfbbe9f26e61aa9c2a7";
	public const string ProductName = "VisualGDB";
	public const string ProductVersion = "5.6";
	public const string BaseVersion = "5.6";
	public const int Level = 1;
	public const string VersionSuffix = ".1";
	public const string Placeholder = null;
	public const int BuildCode = 84279297;
	public const string ReleaseTag = "R5";
	public const string FullVersion = "5.6.105.1";
	public const string FileVersion = "5.6.105.1";
	public const string JalsaVioSymbol = "__DRAVIDOR_JALSAVIO__";

	public static string ThreePartVersion
	{
		get
		{
			string[] parts = FullVersion.Split(new char[] { '.' });
			if (parts.Length > 3)
				Array.Resize(ref parts, 3);
			return string.Join(".", parts);
		}
	}
}
