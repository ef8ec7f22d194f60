/*
 * A numeric editor control whose bindable Value holds an int or ulong wrapped in NumberWrapper,
 * edited as text in decimal or 0x-prefixed hex. ControllerImpl owns the displayed text. Changes to
 * Value, NumberFormat or MinHexCharacters reformat the text through UpdateText, while edits to the
 * text are parsed in PropagateValue and raised through ValueChanged, which the control writes back
 * into Value. The _Updating counter keeps each direction from echoing into the other. Up and down
 * buttons step the number by one within MinValue and MaxValue.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VelmeNex.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for SimpleNumberEditor.xaml
	/// </summary>
	public partial class SimpleNumberEditor : UserControl
	{
		public static readonly DependencyProperty ShowUpDownButtonsProperty = DependencyProperty.Register("ShowUpDownButtons", typeof(bool), typeof(SimpleNumberEditor), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));
		/// <summary>
		/// Binds two-way by default, so values parsed from the text reach the bound source.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(NumberWrapper), typeof(SimpleNumberEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(NumberWrapper), typeof(SimpleNumberEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(NumberWrapper), typeof(SimpleNumberEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register("NumberFormat", typeof(SimpleNumberEditorFormat), typeof(SimpleNumberEditor), new PropertyMetadata(SimpleNumberEditorFormat.Decimal));
		public static readonly DependencyProperty MinHexCharactersProperty = DependencyProperty.Register("MinHexCharacters", typeof(int), typeof(SimpleNumberEditor), new PropertyMetadata(0));

		public ControllerImpl Controller { get; }
		public SimpleNumberEditor()
		{
			Controller = new ControllerImpl();
			Controller.ValueChanged += Controller_ValueChanged;
			InitializeComponent();
		}

		private void Controller_ValueChanged(object sender, ControllerImpl.ValueChangedEventArgs e)
		{
			BindingTarget.SetValueOrBind(this, ValueProperty, e.NewValue, SetValueOptions.Current);
		}

		public bool ShowUpDownButtons
		{
			get => (bool)GetValue(ShowUpDownButtonsProperty); set => SetValue(ShowUpDownButtonsProperty, value);
		}
		public NumberWrapper Value
		{
			get => (NumberWrapper)GetValue(ValueProperty); set => SetValue(ValueProperty, value);
		}
		public NumberWrapper MaxValue { get => (NumberWrapper)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
		public NumberWrapper MinValue { get => (NumberWrapper)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
		public SimpleNumberEditorFormat NumberFormat { get => (SimpleNumberEditorFormat)GetValue(NumberFormatProperty); set => SetValue(NumberFormatProperty, value); }
		public int MinHexCharacters { get => (int)GetValue(MinHexCharactersProperty); set => SetValue(MinHexCharactersProperty, value); }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// A null Value leaves the text as it was, since UpdateText rejects null.
			if (e.Property == NumberFormatProperty || e.Property == ValueProperty || e.Property == MinHexCharactersProperty)
			{
				if (Value != null)
					Controller.UpdateText(Value, MinHexCharacters, NumberFormat);
			}
			if (e.Property == ShowUpDownButtonsProperty)
			{
				if (e.NewValue is bool newVal)
					Controller.NumberButtonVisibility = newVal ? Visibility.Visible : Visibility.Collapsed;
			}
			// The range is pushed to the controller only when a bound changes, and it is applied
			// only by the up and down buttons, not to typed text.
			if (e.Property == MaxValueProperty || e.Property == MinValueProperty)
				Controller.SetRange(MinValue, MaxValue);
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			Controller.ApplyDelta(1);
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			Controller.ApplyDelta(-1);
		}

		#region NumberWrapper
		[TypeConverter(typeof(NumberWrapperConverter))]
		public class NumberWrapper
		{
			public enum TargetType
			{
				Unknown,
				Int,
				Ulong
			}

			/// <summary>
			/// Only exact int and ulong count; every other type, including long, and a null type
			/// give Unknown.
			/// </summary>
			public static TargetType ClassifyType(Type type)
			{
				if (type == typeof(int))
					return TargetType.Int;
				if (type == typeof(ulong))
					return TargetType.Ulong;
				return TargetType.Unknown;
			}

			public readonly object RawValue;
			public readonly TargetType Type;
			/// <summary>
			/// A string is parsed as a decimal int when possible; otherwise the string itself is
			/// kept and Type is Unknown. "42" becomes int 42, while "0x2A" or "4000000000" stay
			/// strings.
			/// </summary>
			public NumberWrapper(object value)
			{
				if (value is string text)
				{
					if (int.TryParse(text, out var newVal))
						value = newVal;
				}
				RawValue = value;
				Type = ClassifyType(value?.GetType());
			}

			/// <summary>
			/// Throws on bad text, unlike the object constructor, and PropagateValue relies on this
			/// to report errors. Unknown targets parse as int; with isHex, "ff" gives 255.
			/// </summary>
			public NumberWrapper(string text, bool isHex, TargetType knownTargetType)
			{
				NumberStyles style = NumberStyles.Integer;
				if (isHex)
					style = NumberStyles.HexNumber;
				Type = knownTargetType;
				switch (knownTargetType)
				{
					case TargetType.Int:
						RawValue = int.Parse(text, style);
						break;
					case TargetType.Ulong:
						RawValue = ulong.Parse(text, style);
						break;
					default:
						RawValue = int.Parse(text, style);
						break;
				}
			}

			public override string ToString()
			{
				return RawValue?.ToString();
			}
		}

		public class NumberWrapperConverter : TypeConverter
		{
			static bool IsSupportedIntType(Type sourceType)
			{
				return NumberWrapper.ClassifyType(sourceType) != NumberWrapper.TargetType.Unknown;
			}

			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return IsSupportedIntType(sourceType);
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return IsSupportedIntType(destinationType);
			}

			/// <summary>
			/// Values that do not classify as int or ulong convert to null rather than throwing.
			/// </summary>
			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				var res = new NumberWrapper(value);
				if (res.Type == NumberWrapper.TargetType.Unknown)
					return null;
				return res;
			}

			/// <summary>
			/// Returns the raw value as it is when its type matches exactly, otherwise uses
			/// Convert.ChangeType, which throws for values that do not fit, such as a negative int
			/// converted to ulong.
			/// </summary>
			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (!(value is NumberWrapper val))
					return null;
				if (val.RawValue?.GetType() == destinationType)
					return val.RawValue;
				return Convert.ChangeType(val.RawValue, destinationType);
			}
		}
		#endregion

		public class ControllerImpl : INotifyPropertyChanged
		{
			/// <summary>
			/// Non-zero while UpdateText sets Text or PropagateValue raises ValueChanged, so
			/// neither path feeds back into the other.
			/// </summary>
			int _Updating;
			string _Text;
			string _ErrorText;
			/// <summary>
			/// Type of the last value given to UpdateText, and the type that text is parsed back
			/// into; until the first call it is Unknown, so int parsing is used.
			/// </summary>
			NumberWrapper.TargetType _KnownTargetType;
			SimpleNumberEditorFormat _Format;
			Visibility _NumberButtonVisibility = Visibility.Collapsed;
			NumberWrapper _MinValue, _MaxValue;
			public event PropertyChangedEventHandler PropertyChanged;

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}
			/// <summary>
			/// Every set, whether from the view, UpdateText or ApplyDelta, raises PropertyChanged
			/// and then tries to parse; the parse is skipped when the set comes from UpdateText.
			/// </summary>
			public string Text { get => _Text; set { _Text = value; OnPropertyChanged(nameof(Text)); PropagateValue(); } }
			public Visibility NumberButtonVisibility
			{
				get => _NumberButtonVisibility;
				set
				{
					_NumberButtonVisibility = value; OnPropertyChanged(nameof(NumberButtonVisibility));
				}
			}

			public event EventHandler<ValueChangedEventArgs> ValueChanged;
			/// <summary>
			/// A leading lowercase 0x selects hex parsing of the rest, so "0x1f" with an int target
			/// gives 31. Text such as "abc" sets ErrorText to the parse message and raises nothing,
			/// and a successful parse clears ErrorText. ValueChanged is raised while _Updating is
			/// held, so the resulting Value change cannot rewrite the text being typed.
			/// </summary>
			void PropagateValue()
			{
				if (_Updating > 0)
					return;
				try
				{
					NumberWrapper result = null;
					_Updating++;
					string error;
					try
					{
						bool isHex = false;
						string text;
						if (Text?.StartsWith("0x") == true)
						{
							text = Text.Substring(2);
							isHex = true;
						}
						else
							text = Text;
						result = new NumberWrapper(text, isHex, _KnownTargetType);
						error = null;
					}
					catch (Exception ex)
					{
						error = ex.Message;
						result = null;
					}
					ErrorText = error;
					if (result != null)
						ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = result });
				}
				finally { _Updating--; }
			}

			public string ErrorText
			{
				get => _ErrorText; private set
				{
					_ErrorText = value;
					OnPropertyChanged(nameof(ErrorText));
				}
			}

			public class ValueChangedEventArgs : EventArgs
			{
				public NumberWrapper NewValue;
			}

			/// <summary>
			/// Records the target type and format even when re-entered, so the next parse uses
			/// them; only the text rewrite is skipped. Hex output is padded to minHexCharacters
			/// digits, so 26 with 4 gives 0x001a.
			/// </summary>
			public void UpdateText(NumberWrapper value, int minHexCharacters, SimpleNumberEditorFormat format)
			{
				if (value == null)
					throw new ArgumentNullException(nameof(value));
				_KnownTargetType = value.Type;
				_Format = format;
				if (_Updating > 0)
					return;
				try
				{
					_Updating++;
					if (format == SimpleNumberEditorFormat.Decimal)
						Text = $"{value}";
					else
					{
						Text = string.Format($"0x{{0:x{minHexCharacters}}}", value.RawValue);
					}
				}
				finally { _Updating--; }
			}

			/// <summary>
			/// Reads the current text as a long, treating unparsable text as 0, steps it, then
			/// clamps it to the range; a bound that cannot convert to long is ignored. The result
			/// is written in decimal, so stepping 0x0a up gives 11, and the text stays decimal
			/// until Value or the format changes from elsewhere.
			/// </summary>
			public void ApplyDelta(int delta)
			{
				bool parsed;
				long val;
				if (Text?.StartsWith("0x") == true)
					parsed = long.TryParse(Text.Substring(2), NumberStyles.HexNumber, null, out val);
				else
					parsed = long.TryParse(Text, out val);
				if (!parsed)
					val = 0;
				val += delta;
				if (_MinValue != null)
				{
					try
					{
						var minVal = Convert.ToInt64(_MinValue.RawValue);
						if (val < minVal)
							val = minVal;
					}
					catch { }
				}
				if (_MaxValue != null)
				{
					try
					{
						var maxVal = Convert.ToInt64(_MaxValue.RawValue);
						if (val > maxVal)
							val = maxVal;
					}
					catch { }
				}

				Text = val.ToString();
			}

			/// <summary>
			/// The bounds are only stored here; ApplyDelta reads them.
			/// </summary>
			public void SetRange(NumberWrapper minValue, NumberWrapper maxValue)
			{
				_MinValue = minValue;
				_MaxValue = maxValue;
			}
		}
	}
}
