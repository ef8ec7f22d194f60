/*
 * Build tool kinds; Unknown comes first, so it is the default value.
 */
namespace VisualGDB.Interfaces
{
	public enum ParsedBuildToolType
	{
		Unknown,
		GCC,
		GCCLD,
	}
}
