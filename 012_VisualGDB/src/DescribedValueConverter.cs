using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

/// <summary>
/// The type converter of a typed value in the property grid: its drop-down lists the editor's
/// suggested values, typed text is accepted unless the editor allows only the suggestions, and
/// text that names a suggestion becomes that suggestion.
/// </summary>
public class DescribedValueConverter : TypeConverter
{
	private readonly ValueProperty _Container;

	public DescribedValueConverter(ValueProperty container)
	{
		_Container = container;
	}

	/// <summary>The suggestion whose text is the given text and that acts on text, or null.</summary>
	public SuggestedValue Convert(string text)
	{
		return _Container.SuggestedValues?.OfType<SuggestedValue>().FirstOrDefault(s => s.ToString() == text);
	}

	public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
	{
		return _Container.SuggestedValues != null;
	}

	public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
	{
		return !_Container.SupportsCustomValues;
	}

	public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
	{
		return new StandardValuesCollection(_Container.SuggestedValues ?? new object[0]);
	}

	public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
	{
		return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
	}

	/// <summary>Text naming a suggestion gives that suggestion; other text is kept as text.</summary>
	public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
	{
		if (value is string text)
			return _Container.SuggestedValues?.FirstOrDefault(s => s?.ToString() == text) ?? text;
		return base.ConvertFrom(context, culture, value);
	}

	public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
	{
		if (destinationType == typeof(string))
			return value?.ToString() ?? "";
		return base.ConvertTo(context, culture, value, destinationType);
	}
}
