/*
 * Plain data for one completion item: shown text, underlying value and icon.
 */
namespace VelmeNex.WPF.SmartTextEditors
{
	public class BasicCompletionSuggestion
	{
		public string DisplayText { get;set; }
		public string RawValue { get; set; }
		public object Icon { get; set; }
	}

}
