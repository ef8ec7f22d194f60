/*
 * Builds a two-way map between display strings and the values of a type's public static fields, so
 * that a property grid can show those values in a fixed drop-down. The constructor reflects over
 * the fields once. A field with a ValueDescriptionAttribute is shown by its description, and any
 * other field by its value's ToString. The map's keys become the grid's exclusive standard values.
 * ConvertFrom turns a chosen string back into the field value, and ConvertTo turns a value into
 * its display string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

public class EnumTypeConverter : TypeConverter

{

    /// <summary>
    /// Becomes true as soon as any single field carries a ValueDescriptionAttribute, and stays
    /// false if none does.
    /// </summary>
    public readonly bool HasDescriptions;

    /// <summary>
    /// Keyed by display text. If two fields share a description or a ToString, the later field
    /// overwrites the earlier entry.
    /// </summary>
    Dictionary<string, object> _ToKeyDictionary = new Dictionary<string, object>();
    /// <summary>
    /// Keyed by field value. Fields with equal values collapse to one entry, and the last field's
    /// text wins.
    /// </summary>
    Dictionary<object, string> _FromKeyDictionary = new Dictionary<object, string>();

    public EnumTypeConverter(Type type)

    {
        foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Only the first ValueDescriptionAttribute declared on the field itself is used,
            // because the inherit flag is false.
            var attr = field.GetCustomAttributes(typeof(ValueDescriptionAttribute), false)?.FirstOrDefault() as ValueDescriptionAttribute;
            // A null target is valid here because only static fields were requested.
            object instance = field.GetValue(null);
            if (attr != null)
            {
                _ToKeyDictionary[attr.Description] = instance;
                _FromKeyDictionary[instance] = attr.Description;
                HasDescriptions = true;
            }
            else
            {
                _ToKeyDictionary[instance.ToString()] = instance;
                _FromKeyDictionary[instance] = instance.ToString();
            }
        }
    }


    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
    {
        // Lists every display string from the map. GetStandardValuesExclusive returning true
        // limits the user to these entries.
        return new StandardValuesCollection(_ToKeyDictionary.Keys);
    }
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
    {
        return true;
    }
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
    {
        return true;
    }
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
        if (sourceType == typeof(string))
            return true;
        return base.CanConvertFrom(context, sourceType);
    }
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
        return base.CanConvertTo(context, destinationType);
    }
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        var casted = value as string;
        // A string that is not in the map, or a value that is not a string, is returned unchanged
        // rather than raising an error.
        if (casted != null && _ToKeyDictionary.TryGetValue(casted, out var mv))
            return mv;
        return value;
    }
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType == typeof(string))
        {
            // A value missing from the map falls back to its own ToString, and null becomes "".
            if (value != null && _FromKeyDictionary.TryGetValue(value, out var fromKey))
                return fromKey;
            return value?.ToString() ?? "";
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }
    public override bool IsValid(ITypeDescriptorContext context, object value)
    {
        return base.IsValid(context, value);
    }
}
