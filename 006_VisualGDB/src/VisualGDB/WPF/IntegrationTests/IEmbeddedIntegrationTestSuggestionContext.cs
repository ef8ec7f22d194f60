/*
 * Supplies code tags and function names for suggestions, and navigates to the location of a
 * breakpoint request.
 */
using VisualGDB.Backend.Embedded.IntegrationTests;

namespace VisualGDB.WPF.IntegrationTests
{
	public interface IEmbeddedIntegrationTestSuggestionContext
	{
		string[] AllCodeTags { get; }
		string[] AllFunctions { get; }
		void GoToLocation(VisualGDBTestSet.EmbeddedIntegrationTest.BreakpointRequest rq);
	}
}
