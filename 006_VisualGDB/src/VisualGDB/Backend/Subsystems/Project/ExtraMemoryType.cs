/*
 * Classifies an extra memory as FLASH or RAM, or as Unknown, the default.
 */
namespace VisualGDB.Backend.Subsystems.Project
{
	public enum ExtraMemoryType
	{
		Unknown,
		FLASH,
		RAM
	}
}
