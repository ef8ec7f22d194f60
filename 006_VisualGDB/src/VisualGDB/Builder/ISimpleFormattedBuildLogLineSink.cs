/*
 * Receives each build message as a single SimpleBuildMessage value.
 */
namespace VisualGDB.Builder
{
	public interface ISimpleFormattedBuildLogLineSink
	{
		void OutputBuildMessage(SimpleBuildMessage msg);
	}
}
