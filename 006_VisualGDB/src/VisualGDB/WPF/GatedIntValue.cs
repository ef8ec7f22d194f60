using VelmeNex.WPF.Basics;

namespace VisualGDB
{
	/// <summary>
	/// A number setting behind a checkbox: while unchecked the setting takes the unchecked value
	/// (e.g. 0 for "no timeout"), while checked it is the entered number.
	/// </summary>
	public class GatedIntValue : NotifyPropertyChangedImpl
	{
		readonly int _UncheckedValue;
		bool _IsChecked;
		int _Value;

		/// <param name="uncheckedValue">The effective value while the box is unchecked.</param>
		/// <param name="defaultValue">The number shown when the box is first checked.</param>
		public GatedIntValue(int uncheckedValue, int defaultValue)
		{
			_UncheckedValue = uncheckedValue;
			_Value = defaultValue;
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

		public int Value
		{
			get => _Value;
			set
			{
				if (_Value == value)
					return;
				_Value = value;
				OnPropertyChanged(nameof(Value));
				OnPropertyChanged(nameof(EffectiveValue));
			}
		}

		/// <summary>
		/// The number while checked, otherwise the unchecked value. Setting the unchecked value
		/// unchecks the box; any other number checks it and shows the number.
		/// </summary>
		public int EffectiveValue
		{
			get => _IsChecked ? _Value : _UncheckedValue;
			set
			{
				if (value == _UncheckedValue)
					IsChecked = false;
				else
				{
					Value = value;
					IsChecked = true;
				}
			}
		}
	}
}
