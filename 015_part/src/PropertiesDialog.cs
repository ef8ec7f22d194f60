/*
 * Builds property-grid descriptors for settings objects. CreateDescriptor accepts only int,
 * string, bool, enum and ValueHolder properties, and derives each one's display name, category,
 * description and default. ValueHolder properties become a SuggestedValueLookup, which stores
 * values in the holder and matches typed text to suggested values. All others become a
 * CategoryCache, which reads and writes the property on the original object by reflection.
 * FieldPropertyDescriptor exposes an options-page field and asks for serialization only when the
 * value departs from its default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

[ComVisible(true)]
public partial class ConfigTypeDescriptor : ICustomTypeDescriptor
{
    private class CategoryCache : PropertyDescriptorBase
    {
        private readonly PropertyInfo _property;
        /// <summary>
        /// Holds the default for this one property, already read off the defaults object; while it
        /// is null, no value counts as default.
        /// </summary>
        private readonly object _defValue;
        private readonly TypeConverter _converter;

        protected CategoryCache(ConfigTypeDescriptor obj, PropertyInfo property, object origObject, string name,
                                Attribute[]          attributes, object defValue)
            : base(obj, origObject, name, attributes)
        {
            _property = property;
            _defValue = defValue;
            // Enums get an EnumStandardValues converter only when it reports IsValid; otherwise
            // _converter stays null and Converter falls back to the base.
            if (property.PropertyType.IsEnum)
            {
                EnumStandardValues converter = new EnumStandardValues(property.PropertyType);
                if (converter.IsValid)
                {
                    _converter = converter;
                }
            }
        }

        public override TypeConverter Converter => _converter ?? base.Converter;

        public static PropertyDescriptorBase CreateDescriptor(ConfigTypeDescriptor obj, PropertyInfo property,
            object               origObject, object defValue)
        {
            // Any other property type gets null, so callers must skip properties that have no
            // descriptor.
            if (property.PropertyType != typeof(int) && property.PropertyType != typeof(string) &&
                property.PropertyType != typeof(bool) && !property.PropertyType.IsEnum &&
                !typeof(ValueHolder).IsAssignableFrom(property.PropertyType))
            {
                return null;
            }

            string name = null;
            string description = null;
            object[] attribs = property.GetCustomAttributes(typeof(DisplayInfoAttribute), false);
            // Only the first DisplayInfoAttribute declared on the property itself (inherit false)
            // is read; a null DisplayName still leads to the generated name below.
            if ((attribs != null) && (attribs.Length > 0) && (attribs[0] is DisplayInfoAttribute))
            {
                name = (attribs[0] as DisplayInfoAttribute).DisplayName;
                description = (attribs[0] as DisplayInfoAttribute).Description;
            }

            // The generated name splits at lower-to-upper boundaries and lowercases the new word,
            // but keeps a run of capitals as an acronym. For example, MaxCount becomes "Max
            // count". UseGDB first becomes "Use gDB"; then at D, the previous letter is raised
            // again, giving "Use GDB".
            if (name == null)
            {
                name = property.Name;
                bool wasUpper = false;
                for (int i = 0; i < name.Length; i++)
                {
                    if (i > 0 && char.IsUpper(name[i]))
                    {
                        if (wasUpper)
                        {
                            name = name.Substring(0, i - 1) + char.ToUpper(name[i - 1]) + name.Substring(i);
                        }
                        else if (!char.IsUpper(name[i - 1]))
                        {
                            // Incrementing i moves it onto the shifted capital, so the next line
                            // lowercases that letter and the loop continues after it.
                            name = name.Insert(i++, " ");
                            name = name.Substring(0, i) + char.ToLower(name[i]) + name.Substring(i + 1);
                        }

                        wasUpper = true;
                    }
                    else
                        wasUpper = false;
                }
            }

            List<Attribute> attributes = new List<Attribute>
            {
                new DisplayNameAttribute(name),
                new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)
            };

            // The category comes from the first CategoryAttribute on the property itself; without
            // one, no category is attached.
            CategoryAttribute categoryAttribute = property.GetCustomAttributes(false)
                                                         .FirstOrDefault(x => x is CategoryAttribute) as
                CategoryAttribute;
            if (categoryAttribute != null)
            {
                attributes.Add(categoryAttribute);
            }

            if (!string.IsNullOrEmpty(description))
            {
                attributes.Add(new DescriptionAttribute(description));
            }

            // defValue is an object holding defaults; reading the same property from it gives each
            // descriptor its own property's default.
            object actualDefValue = (defValue == null)
                                        ? null
                                        : property.GetValue(defValue, new object[0]);

            // The holder instance is read from origObject once, here; later reads and writes go
            // through it, and the default computed above is not passed on.
            if (typeof(ValueHolder).IsAssignableFrom(property.PropertyType))
                return new SuggestedValueLookup(obj,
                                                (ValueHolder)property.GetValue(origObject, new object[0]),
                                                origObject, property.Name,
                                                attributes.ToArray());
            return new CategoryCache(obj, property, origObject, property.Name,
                                     attributes.ToArray(), actualDefValue);
        }

        protected override object GetValueCore()
        {
            return _property.GetValue(origObject, new object[0]);
        }

        /// <summary>
        /// A property without a setter shows as read-only in the grid.
        /// </summary>
        public override bool IsReadOnly => _property.CanWrite == false;

        public override Type PropertyType => _property.PropertyType;

        protected override void SetValueCore(object value)
        {
            _property.SetValue(origObject, value, new object[0]);
        }

        /// <summary>
        /// Returns true only when both values are non-null and Equals holds. With default 5, a
        /// value of 5 is default and 6 is not.
        /// </summary>
        protected override bool IsDefaultValueCore(object value)
        {
            if (value == null || _defValue == null)
                return false;

            bool equal = (!value.Equals(_defValue));
            return !equal;
        }
    }

    private class SuggestedValueLookup : PropertyDescriptorBase
    {
        private readonly ValueHolder _prop;
        private readonly ValueTypeConverter _propertyDescrip;

        public SuggestedValueLookup(ConfigTypeDescriptor obj, ValueHolder property, object origObject, string name,
                                    Attribute[]          attributes)
            : base(obj, origObject, name, attributes)
        {
            _prop            = property;
            _propertyDescrip = new ValueTypeConverter(_prop);
        }

        public override TypeConverter Converter => _propertyDescrip;

        protected override bool SupportsStandardValues => true;

        protected override object GetValueCore()
        {
            return _prop.Value;
        }

        /// <summary>
        /// A non-null value that is a StringValueConverter, or that the converter can parse from
        /// its text, is replaced by Reset applied to the current value as text. Anything else
        /// reaches base.SetValue unchanged.
        /// </summary>
        public override void SetValue(object    component, object value)
        {
            if (value != null)
            {
                StringValueConverter nonProperty = value as StringValueConverter ?? _propertyDescrip.ParseValue(value.ToString());
                // The cast to object makes this a reference null test that bypasses any ==
                // operator the type defines.
                if ((object) nonProperty != null)
                {
                    value = nonProperty.Reset(GetValue(component)?.ToString());
                }
            }
            base.SetValue(component, value);
        }

        protected override void SetValueCore(object value)
        {
            // Text is matched against the suggested values by ToString. On a match, the suggested
            // object itself is stored, so typing "Debug" stores the object whose text is "Debug".
            // With no match, or no suggestions, the string is stored as typed.
            if (value is string valueString)
            {
                var item = _prop.SuggestedValues?.FirstOrDefault(x => x.ToString() == valueString);
                _prop.Value = item ?? value;
            }
            else _prop.Value = value;
        }

        protected override bool IsDefaultValueCore(object value)
        {
            return _prop.IsDefaultValue(value);
        }

        public override bool SupportsChangeEvents => false;

        public override Type ComponentType => _prop.GetType();
    }
}

public abstract partial class OptionsDialogPage : DialogPage
{
    private partial class FieldPropertyDescriptor : PropertyDescriptor
    {
        private OptionsDialogPage _page;
        private FieldInfo _field;
        private object _target;
        private FieldInfo[] _fieldPath;
        /// <summary>
        /// ShouldSerializeValue compares the current value against this; while it is null, every
        /// value is serialized.
        /// </summary>
        private object defValue;
        private ValueAccessor _accessor;
        private TypeConverter _converter;

        public override TypeConverter Converter => _converter ?? base.Converter;

        private FieldPropertyDescriptor(OptionsDialogPage page, FieldInfo field, object target, FieldInfo[] fieldPath,
                                        string            name, Attribute[] attributes, object defValue,
                                        ValueAccessor     accessor)
            : base(name, attributes)
        {
            _page         = page;
            _field        = field;
            _target       = target;
            _fieldPath    = fieldPath;
            this.defValue = defValue;
            _accessor     = accessor;
            // Enums are handled as in CategoryCache: a valid EnumStandardValues replaces the base
            // converter.
            if (field.FieldType.IsEnum)
            {
                EnumStandardValues converter = new EnumStandardValues(field.FieldType);
                if (converter.IsValid)
                {
                    _converter = converter;
                }
            }
        }

        /// <summary>
        /// Reset is never offered, and ResetValue does nothing, so values change only by editing.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            get { return _page.GetType(); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return _field.FieldType; }
        }

        public override void ResetValue(object component)
        {
        }

        /// <summary>
        /// Returns true when the value or the default is null, or when the two differ. With default
        /// 5, a value of 5 is not serialized and 6 is.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            object value = GetValue(component);
            if (value == null || defValue == null)
                return true;

            bool equal = (!value.Equals(defValue));
            return equal;
        }
    }
}
