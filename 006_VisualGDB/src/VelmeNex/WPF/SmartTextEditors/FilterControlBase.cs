/*
 * Declares a filter text controller that notifies property changes and exposes a suggestion
 * manager; suggestions are added with a reason, either a time threshold or the return key, and
 * removed by value.
 */
using System.ComponentModel;

namespace VelmeNex.WPF.SmartTextEditors
{
	public interface IFilterSuggestionManager
	{
		int AutoAddTimeout { get; }
		string[] SuggestedFilters { get; }
		void AddSuggestion(string value, SuggestionAddReason reason);
		void RemoveSuggestion(string value);
	}

	public enum SuggestionAddReason
	{
		TimeThreshold,
		ReturnPressed,
	}

	public interface IFilterController : INotifyPropertyChanged
	{
		string TextFilter { get; set; }
		void OnEnterPressed();
		IFilterSuggestionManager Suggestions { get; }
	}
}
