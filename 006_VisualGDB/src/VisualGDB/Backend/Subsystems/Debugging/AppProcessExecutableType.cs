/*
 * Chooses the app process executable: auto-detect, default, or explicitly 32- or 64-bit.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
	public enum AppProcessExecutableType
	{
		AutoDetect,
		Default,
		Explicit32Bit,
		Explicit64Bit
	}
}
