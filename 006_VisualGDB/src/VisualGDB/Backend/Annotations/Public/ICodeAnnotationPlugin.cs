/*
 * Attaches a plugin to a project and returns an annotation source for that project.
 */
namespace VisualGDB.Backend.Annotations.Public
{
	public interface ICodeAnnotationPlugin
	{
		IEmbeddedCodeAnnotationSource AttachToProject(ICodeAnnotationProject prj);
	}
}
