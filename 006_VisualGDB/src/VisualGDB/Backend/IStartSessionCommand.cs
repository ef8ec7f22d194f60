/*
 * A command with text and an icon that runs against a project configuration.
 */
namespace VisualGDB.Backend
{
	public interface IStartSessionCommand
	{
		string Text { get; }
		ProjectReportType Icon { get; }
		void Run(IProjectConfiguration project);
	}
}
