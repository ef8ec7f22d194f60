/*
 * Classifies a simple build message as raw text, an error or a warning.
 */
namespace VisualGDB.Builder
{
	public enum SimpleBuildMessageType
	{
		Raw,
		Error,
		Warning,
	}

}
