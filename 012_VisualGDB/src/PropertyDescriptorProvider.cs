/*
 * Builds property-grid descriptors from reflected properties. CreatePropertyEntry accepts only
 * int, string, bool, enum or ValueProperty types. It derives a display name and attributes, then
 * returns a plain reflection-backed entry or, for ValueProperty, an expandable entry. The plain
 * entry reads and writes the property through reflection on the target. The expandable entry edits
 * the wrapped ValueProperty's value, mapping typed or picked text onto its suggested values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio;
using System.ComponentModel;
using System.Runtime.InteropServices;
#pragma warning disable 618

[ComVisible(true)]
public partial class PropertyDescriptorProvider : ICustomTypeDescriptor
{
    /// <summary>
    /// Descriptor backed directly by a PropertyInfo on the target object, with an optional default
    /// used for comparison.
    /// </summary>
    private class PropertyEntry : AdvancedPropertyDescriptor
    {
        private readonly System.Reflection.PropertyInfo propertyInfo;
        private readonly object defaultValue;
        private readonly TypeConverter overrideConverter;

        protected PropertyEntry(PropertyDescriptorProvider ctx, System.Reflection.PropertyInfo pi, object target, string name, Attribute[] attributes, object defaultValue) : base(ctx, target, name, attributes)
        {
            this.propertyInfo = pi;
            this.defaultValue = defaultValue;

            // Enums with described values get the description-aware converter; others fall back to
            // the base converter.
            if (pi.PropertyType.IsEnum)
            {
                var converter = new EnumTypeConverter(pi.PropertyType);
                if (converter.HasDescriptions)
                    overrideConverter = converter;
            }
        }

        public override TypeConverter Converter
        {
            get
            {
                return overrideConverter ?? base.Converter;
            }
        }

        //Create a type-specific PropertyDescriptor for primitive types or a generic one for value properties
        public static AdvancedPropertyDescriptor CreatePropertyEntry(PropertyDescriptorProvider ctx, System.Reflection.PropertyInfo pi, object obj, object defaultValue)
        {
            // Any other type, such as double or a list, yields null, so callers must skip null
            // results.
            if (pi.PropertyType != typeof(int) && pi.PropertyType != typeof(string) && pi.PropertyType != typeof(bool) && !pi.PropertyType.IsEnum && !typeof(ValueProperty).IsAssignableFrom(pi.PropertyType))
                return null;

            string name = null;
            string description = null;

            // When present, the first LocalizedAttribute supplies both the display name and the
            // description.
            var attrs = pi.GetCustomAttributes(typeof(LocalizedAttribute), false);
            if (attrs != null && attrs.Length > 0 && attrs[0] is LocalizedAttribute)
            {
                name = (attrs[0] as LocalizedAttribute).Name;
                description = (attrs[0] as LocalizedAttribute).Description;
            }

            // Without a localized name, the PascalCase property name is split into words. For
            // example, "ShowGdbOutput" becomes "Show gdb output" and "UseGDBServer" becomes "Use
            // GDBServer".
            if (name == null)
            {
                name = pi.Name;

                bool prevUpper = false;
                for (int i = 0; i < name.Length; i++)
                {
                    if (i > 0 && char.IsUpper(name[i]))
                    {
                        // In a run of capitals the capital before this one is upper-cased
                        // again, so an acronym keeps its first letter.
                        if (prevUpper)
                            name = name.Substring(0, i - 1) + char.ToUpper(name[i - 1]) + name.Substring(i);
                        else if (!char.IsUpper(name[i - 1]))
                        {
                            // The post-increment moves i onto the capital that was just shifted
                            // right, so the next line lower-cases it and the loop does not see it
                            // twice.
                            name = name.Insert(i++, " ");
                            name = name.Substring(0, i) + char.ToLower(name[i]) + name.Substring(i + 1);
                        }
                        prevUpper = true;
                    }
                    else
                        prevUpper = false;
                }
            }

            List<Attribute> attributes = new List<Attribute>();
            attributes.Add(new DisplayNameAttribute(name));
            attributes.Add(new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible));

            // A CategoryAttribute on the property is carried over so the grid groups the entry the
            // same way.
            var category = pi.GetCustomAttributes(false).FirstOrDefault(x => x is CategoryAttribute) as CategoryAttribute;
            if (category != null)
                attributes.Add(category);

            if (!string.IsNullOrEmpty(description))
                attributes.Add(new DescriptionAttribute(description));

            // The default is the same property read from a separate default instance; a null
            // instance leaves no default.
            var initialValue = defaultValue == null ? null : pi.GetValue(defaultValue, new object[] { });
            if (typeof(ValueProperty).IsAssignableFrom(pi.PropertyType))
                return new ExpandablePropertyEntry(ctx, (ValueProperty)pi.GetValue(obj, new object[] { }), obj, pi.Name, attributes.ToArray());
            else
                return new PropertyEntry(ctx, pi, obj, pi.Name, attributes.ToArray(), initialValue);
        }

        protected override object ReadValue()
        {
            // The empty array is the index argument, so only non-indexed properties can be read.
            return propertyInfo.GetValue(Target, new object[] { });
        }

        public override bool IsReadOnly
        {
            // A property with no setter is shown read-only.
            get { return !propertyInfo.CanWrite; }
        }

        public override Type PropertyType
        {
            get { return propertyInfo.PropertyType; }
        }

        protected override void WriteValue(object value)
        {
            propertyInfo.SetValue(Target, value, new object[] { });
        }

        protected override bool IsValueNotDefault(object value)
        {
            if (value == null || defaultValue == null)
                return false;
            return value.Equals(defaultValue);
        }
    }

    //Specific descriptor for value properties. Enables editing the suggested values
    private class ExpandablePropertyEntry : AdvancedPropertyDescriptor
    {
        private readonly ValueProperty container;
        private readonly DescribedValueConverter overrideConverter;

        public ExpandablePropertyEntry(PropertyDescriptorProvider ctx, ValueProperty dv, object target, string name, Attribute[] attributes) : base(ctx, target, name, attributes)
        {
            container = dv;
            overrideConverter = new DescribedValueConverter(container);
        }

        public override TypeConverter Converter
        {
            get
            {
                // Always the described-value converter, so text is mapped through the container's
                // suggested values.
                return overrideConverter;
            }
        }

        protected override bool IsValueList
        {
            get
            {
                return true;
            }
        }

        protected override object ReadValue()
        {
            return container.Value;
        }

        /// <summary>
        /// Incoming values are first resolved to a SuggestedValue, either directly or by converting
        /// their text. That suggestion then builds the final value from the current value's text
        /// via ApplyText. Values that resolve to nothing pass through unchanged.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            if (value != null)
            {
                var convertedValue = value as SuggestedValue ?? overrideConverter.Convert(value.ToString());
                if (convertedValue != null)
                    value = convertedValue.ApplyText(GetValue(component)?.ToString());
            }

            base.SetValue(component, value);
        }

        protected override void WriteValue(object value)
        {
            // A string is replaced by the first suggested value whose text equals it; with no
            // match, or no suggestions, the raw string is stored.
            var key = value as string;
            if (key != null)
                container.Value = container.SuggestedValues?.FirstOrDefault(x => x.ToString() == key) ?? value;
            else
                container.Value = value;
        }

        protected override bool IsValueNotDefault(object value)
        {
            return container.IsDefaultValue(value);
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            // The container's runtime type is reported, not the type of its current value.
            get { return container.GetType(); }
        }
    }
}
