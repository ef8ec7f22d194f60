/*
 * Makes a CMake target reference from a project model build target.
 */
namespace VisualGDB.Backend.Subsystems
{
	public partial struct CMakeTargetReference
	{
		internal CMakeTargetReference(ProjectModel.BuildTarget relatedTarget)
		{
			// A target without Info leaves Name null.
			Name = relatedTarget.Info?.name;
			Location = relatedTarget.Session.Definition.Target;
		}
	}
}
