/*
 * Selects the intro window's stage: start, continue or done.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum IntroWindowMode
	{
		Start,
		Continue,
		Done,
	}
}
