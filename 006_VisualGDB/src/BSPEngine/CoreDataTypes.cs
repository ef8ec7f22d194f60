/*
 * Two enums classify toolchains; Unknown and GCC are their zero defaults.
 */
namespace BSPEngine
{
	public enum ToolchainType
	{
		Unknown,
		Embedded,
		Windows,
		Linux,
		AndroidApp,
		AndroidTool
	}

	public enum ToolchainSubtype
	{
		GCC,
		ARMCC,
		ARMClang,
		IAR,
		CXSTM8,
	}
}
