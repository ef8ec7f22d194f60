/*
 * Reports whether kernel release projects are among those loaded.
 */
namespace GalleRio.CppEngine
{
	public interface IMultiProjectInformationProvider
	{
		bool HasKernelReleaseProjects 
		{
			get;
		}
	}
}
