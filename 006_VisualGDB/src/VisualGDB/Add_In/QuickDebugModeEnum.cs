/*
 * The three modes a quick debug session can take: Program, Python or Embedded.
 */
namespace VisualGDB.Add_In
{
	public enum QuickDebugModeEnum { Program, Python, Embedded }
}
