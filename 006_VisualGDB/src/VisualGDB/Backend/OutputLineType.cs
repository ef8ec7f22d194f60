/*
 * Classifies an output line by severity, or as raw text, with a separate value for stderr.
 */
namespace VisualGDB.Backend
{
	public enum OutputLineType
	{
		Warning,
		Error,
		Info,
		Verbose,
		Raw,
		RawStderr
	}
}
