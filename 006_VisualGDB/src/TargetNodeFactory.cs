/*
 * Picks the tree node type for each target of an ESP-IDF project. CMake STATIC_LIBRARY targets,
 * executables and utility targets each get their own node. Null targets and all other CMake target
 * types go to the base factory.
 */
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;
using BuildTarget = BuildRequest3;

internal class TargetNodeFactory : HandlerFactory
{
	public override IProjectNode2 CreateHandler(CMakeProject project, BuildTarget target)
	{
		// This cast runs before any check, so a project that is not an ESP-IDF project throws even
		// for targets the base factory would handle.
		EspIdfProject espProject = (EspIdfProject)project;
		if (target != null)
		{
			CMakeCodeModel.Target cmakeTarget = target as CMakeCodeModel.Target;
			if (cmakeTarget != null)
			{
				if (cmakeTarget.type == "STATIC_LIBRARY")
					return new StaticLibraryTargetNode(espProject, cmakeTarget, false);
			}
			else if (target is ExecutableTarget)
				return new EspIdfComponentGroupNode(espProject, (ExecutableTarget)target);
			else if (target is UtilityTarget)
				return new LoadingPlaceholderNode(espProject, (UtilityTarget)target);
		}
		return base.CreateHandler(project, target);
	}
}
