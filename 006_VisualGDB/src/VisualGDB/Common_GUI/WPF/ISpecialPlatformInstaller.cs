/*
 * Installs into a destination directory from a worker thread and reports progress through a build
 * task.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public interface ISpecialPlatformInstaller
	{
		void InstallFromWorkerThread(string destinationDirectory, IBuildTask reporter);
	}
}
