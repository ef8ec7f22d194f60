using System;
using System.ComponentModel;
using System.Windows;

using VisualTTY;


namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// The text searcher.
	/// </summary>
	public class TextSearcher : INotifyPropertyChanged
	{
		TextEditor _Editor;
		bool _IsVisible;
		string _SearchedText;
		bool _CaseSensitive;


		/// <summary>
		/// Initializes a new instance of the TextSearcher class.
		/// </summary>
		public TextSearcher(TextEditor e)
		{
			_Editor = e;
		}


		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;


		/// <summary>
		/// Gets or sets a value indicating whether this searcher is visible.
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return _IsVisible;
			}
			set
			{
				_IsVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}


		/// <summary>
		/// Gets or sets a value of the search text.
		/// </summary>
		public string SearchedText
		{
			get
			{
				return _SearchedText;
			}
			set
			{
				_SearchedText = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchedText)));
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether the search is case sensitive.
		/// </summary>
		public bool CaseSensitive
		{
			get
			{
				return _CaseSensitive;
			}
			set
			{
				_CaseSensitive = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseSensitive)));
			}
		}


		/// <summary>
		/// Perform search.
		/// </summary>
		public void Search(bool up)
		{
			try
			{
				var editor = _Editor;

				var pos = new TextPos(0, 0);
				if (editor.LastSearchBegin.Defined)
					pos = editor.LastSearchBegin;

				if (up)
				{
					if (editor.LastSearchEnd.Defined && editor.LastSearchEnd < pos)
						pos = editor.LastSearchEnd;
				}
				else
				{
					if (editor.LastSearchEnd.Defined && editor.LastSearchEnd > pos)
						pos = editor.LastSearchEnd;
				}

				// The ignore-case argument is the inverse of CaseSensitive.
				var result = editor.FindText(pos, SearchedText, up, !CaseSensitive, true, TextBrowserControl.SearchMode.SelectOnly);
				if (!result.Defined)
				{
					MessageBoxes.Info($"Cannot find \"{SearchedText}\"");
				}
			}
			catch (Exception e)
			{
				// Any failure is reported in a message box and never reaches the caller.
				MessageBoxes.Exception(e);
			}
		}


		/// <summary>
		/// Activates this searcher.
		/// </summary>
		public void Activate()
		{
			IsVisible = false;
			IsVisible = true;
		}


		/// <summary>
		/// Hides this instance.
		/// </summary>
		public void Hide()
		{
			IsVisible = false;
		}
	}
}
