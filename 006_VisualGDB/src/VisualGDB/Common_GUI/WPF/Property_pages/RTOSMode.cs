/*
 * Chooses how RTOS support is set: automatic, disabled or explicit.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	public enum RTOSMode
	{
		Automatic,
		Disabled,
		Explicit,
	}
}
