/*
 * Converter modes: normal, inverted or list.
 */
namespace VisualGDB.WPF.Styles
{
	public enum StringToVisibilityConverterMode
	{
		Normal,
		Inverted,
		List
	}
}
