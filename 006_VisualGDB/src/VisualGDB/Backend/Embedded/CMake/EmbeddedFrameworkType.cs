/*
 * Identifies the kind of embedded framework, with Unknown as the default zero value.
 */
namespace VisualGDB.Backend.Embedded.CMake
{
	public enum EmbeddedFrameworkType
	{
		Unknown,
		BSP,
		EFP,
		StandaloneEFP,
		KEIL,
	}
}
