/*
 * Receives each build message as the original line and a second, converted line. The structured
 * message is optional and is default(ParsedBuildMessage) when left out.
 */
using ZalmeZa;

namespace VisualGDB.Builder
{
	public interface IFormattedBuildLogLineSink
	{
		void OutputBuildMessage(string originalLine, string vsFriendlyLine, global::ParsedBuildMessage equivalentStructuredMessage = default(global::ParsedBuildMessage));
	}
}
