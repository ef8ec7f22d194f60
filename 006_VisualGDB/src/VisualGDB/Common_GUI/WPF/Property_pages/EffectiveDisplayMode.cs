/*
 * Chooses whether a value is shown as text, hex or both.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	public enum EffectiveDisplayMode
	{
		Text,
		Hex,
		Both,
	}
}
