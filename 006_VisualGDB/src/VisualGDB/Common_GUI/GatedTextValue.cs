using VelmeNex.WPF.Basics;

namespace VisualGDB
{
	/// <summary>
	/// A text setting behind a checkbox: while unchecked the setting has no value (null), while
	/// checked it is the entered text. The text is kept while unchecked, so checking the box again
	/// brings it back.
	/// </summary>
	public class GatedTextValue : NotifyPropertyChangedImpl
	{
		bool _IsChecked;
		string _Text;

		/// <param name="defaultText">The text shown when the box is first checked.</param>
		public GatedTextValue(string defaultText = null)
		{
			_Text = defaultText;
		}

		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				if (_IsChecked == value)
					return;
				_IsChecked = value;
				OnPropertyChanged(nameof(IsChecked));
				OnPropertyChanged(nameof(EffectiveValue));
			}
		}

		public string Text
		{
			get => _Text;
			set
			{
				if (_Text == value)
					return;
				_Text = value;
				OnPropertyChanged(nameof(Text));
				OnPropertyChanged(nameof(EffectiveValue));
			}
		}

		/// <summary>
		/// The text while checked, otherwise null. Setting null unchecks the box; setting a text
		/// checks it and shows the text.
		/// </summary>
		public string EffectiveValue
		{
			get => _IsChecked ? _Text : null;
			set
			{
				if (value == null)
					IsChecked = false;
				else
				{
					Text = value;
					IsChecked = true;
				}
			}
		}
	}
}
