/*
 * External build system kinds; Unknown is 0, while None is 4.
 */
namespace VisualGDB.Wizard
{
	public enum ExternalBuildSystemType
	{
		Unknown,
		Make,
		QMake,
		CMake,
		None,
	}
}
