/*
 * Edits one unsigned 64-bit register value through four text rows: hexadecimal, decimal, octal and
 * binary. Setting Value or MaxBitCount from outside makes the nested controller reformat every row
 * and report the value as saved. Typing in a row parses that row's text, reformats the other rows,
 * stores the number as LastKnownValue and reports unsaved edits, which the control copies into
 * IsUnsaved. Pressing Return while edits are pending writes LastKnownValue back to Value and
 * clears IsUnsaved.
 */
using System;
using System.Linq;
using System.Windows;
using VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters;
using System.Windows.Controls;
using System.Windows.Input;
using VelmeNex.WPF.Basics;

namespace ObraVik.Add_In.Tool_Windows.WPF.HardwareRegisters
{
  public partial class HardwareRegisterValueEditor : UserControl
  {
    public static readonly DependencyProperty RegisterNameProperty = DependencyProperty.Register("RegisterName", typeof(string), typeof(HardwareRegisterValueEditor));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(ulong), typeof(HardwareRegisterValueEditor), new PropertyMetadata(0ul));

    public static readonly DependencyProperty MaxBitCountProperty = DependencyProperty.Register("MaxBitCount", typeof(int), typeof(HardwareRegisterValueEditor), new PropertyMetadata(32));

    public static readonly DependencyProperty IsUnsavedProperty = DependencyProperty.Register("IsUnsaved", typeof(bool), typeof(HardwareRegisterValueEditor), new PropertyMetadata(false));

    /// <summary>
    /// Holds the last flag the controller raised, so Return can commit even when the IsUnsaved
    /// property holds a different value.
    /// </summary>
    private bool _IsUnsavedCached = false;

    public ControllerImpl Controller { get; } = new ControllerImpl();

    public HardwareRegisterValueEditor()
    {
      // Runs before any property is set, so rows first format with the default width of 32.
      Controller.BitCount = MaxBitCount;
      InitializeComponent();

      // Notifications raised before this subscription do not reach IsUnsaved.
      Controller.RequestUnsavedUpdate += (v) =>
      {
        BindingTarget.SetValueOrBind(this, IsUnsavedProperty, _IsUnsavedCached = v, SetValueOptions.Current);
      };
    }

    public string RegisterName
    {
      get { return (string)GetValue(RegisterNameProperty); }
      set { SetValue(RegisterNameProperty, value); }
    }

    public ulong Value
    {
      get { return (ulong)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    public int MaxBitCount
    {
      get { return (int)GetValue(MaxBitCountProperty); }
      set { SetValue(MaxBitCountProperty, value); }
    }

    public bool IsUnsaved
    {
      get { return (bool)GetValue(IsUnsavedProperty); }
      set { SetValue(IsUnsavedProperty, value); }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      // An outside write reformats all rows and clears the unsaved flag, because the controller
      // treats it as having no sending row.
      if (e.Property == ValueProperty && e.NewValue is ulong)
        Controller.OnValueChanged((ulong)e.NewValue);

      if (e.Property == MaxBitCountProperty && e.NewValue is int)
      {
        // Set before reformatting because the hex, octal and binary formatters read BitCount when
        // they run, so a change to 16 re-renders the current Value at 16 bits.
        Controller.BitCount = (int)e.NewValue;
        Controller.OnValueChanged(Value);
      }

    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        // Return with no pending edit does nothing.
        if (_IsUnsavedCached || IsUnsaved)
        {
          try
          {
            // Writing Value also reaches OnPropertyChanged and clears the flag, but only if the
            // number changed, so the next line clears IsUnsaved for an unchanged value too.
            BindingTarget.SetValueOrBind(this, ValueProperty, Controller.LastKnownValue, SetValueOptions.Current);
            BindingTarget.SetValueOrBind(this, IsUnsavedProperty, false, SetValueOptions.Current);
          }
          catch (Exception ex)
          {
            MessageDialogs.HandleException(ex);
          }
        }
      }
    }

    public class ControllerImpl: NotifyPropertyChangedImpl
    {
      private int _BitCount = 0;

      public int BitCount
      {
        get { return _BitCount; }
        set { _BitCount = value; OnPropertyChanged(nameof(BitCount)); }
      }

      public Row[] Rows { get; }

      public ControllerImpl()
      {
        // Decimal alone ignores BitCount. Each parser's exception becomes that row's error text.
        Rows = new Row[]
        {
          new Row(this, "Hexadecimal:", v => BitFieldHelper.FormatAsStandaloneHex(v, 0, BitCount, true), v => BitFieldHelper.ParseHex(v)),
          new Row(this, "Decimal:", v => v.ToString(), v => ulong.Parse(v)),
          new Row(this, "Octal:", v => BitFieldHelper.FormatOctal(v, 0, BitCount), v => BitFieldHelper.ParseOctal(v)),
          new Row(this, "Binary:", v => BitFieldHelper.FormatBinary(v, 0, BitCount), v => BitFieldHelper.ParseBinary(v))
        };
      }

      public void OnValueChanged(ulong value)
      {
        PropagateValue(null, value);
      }

      public ulong LastKnownValue { get; private set; }

      public event Action<bool> RequestUnsavedUpdate;

      private void PropagateValue(Row sender, ulong value)
      {
        // The sending row keeps its text; typing "31" in Decimal refreshes the other three rows
        // while "31" stays as typed.
        foreach (var row in Rows.Where(r => r != sender))
        {
          row.UpdateValue(value);
        }

        // A row edit marks the value unsaved, and an outside update marks it saved.
        if (sender != null)
          RequestUnsavedUpdate?.Invoke(true);
        else
          RequestUnsavedUpdate?.Invoke(false);

        LastKnownValue = value;
      }

      public class Row: NotifyPropertyChangedImpl
      {
        public string Name { get; }

        private string _Value;

        private ControllerImpl _Controller;

        private Func<ulong, string> _FormatCallback;

        private Func<string, ulong> _ParseCallback;

        private string _ErrorText;

        public string ErrorText
        {
          get { return _ErrorText; }
          set { _ErrorText = value; OnPropertyChanged(nameof(ErrorText)); }
        }

        public string Value
        {
          get { return _Value; }
          set
          {
            // The raw text is kept even when parsing fails. The other rows and LastKnownValue then
            // keep the last good number, and ErrorText shows the exception message.
            _Value = value;
            try
            {
              var parsedValue = _ParseCallback(value);
              ErrorText = null;
              _Controller.PropagateValue(this, parsedValue);
            }
            catch (Exception ex)
            {
              ErrorText = ex.Message;
            }
            OnPropertyChanged(nameof(Value));
          }
        }

        public Row(ControllerImpl controller, string name, Func<ulong, string> formatCallback, Func<string, ulong> parseCallback)
        {
          _Controller = controller;
          Name = name;
          _FormatCallback = formatCallback;
          _ParseCallback = parseCallback;
        }

        public void UpdateValue(ulong value)
        {
          // Writes the backing field instead of the Value setter, so reformatted text is not
          // parsed again and does not propagate back to the controller.
          _Value = _FormatCallback(value);
          ErrorText = null;
          OnPropertyChanged(nameof(Value));
        }
      }
    }

  }
}
