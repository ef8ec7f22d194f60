/*
 * Classifies a parsed build message as an error, a warning or a note.
 */
namespace VisualGDB.Backend.AdvancedBuildLogs
{
	public enum ParsedBuildMessageType
	{
		Error,
		Warning,
		Note,
	}
}
