/*
 * Names the kinds of project report; IStartSessionCommand also uses it as its icon type.
 */
namespace VisualGDB.Backend
{
	public enum ProjectReportType
	{
		Profiling,
		Tracing,
		Project,
		CMake,
		Kernel,
	}
}
