/*
 * Property-grid descriptor that exposes a reflected field of an options page as an editable
 * property. An enum field gets a converter that shows descriptions when its values carry them, and
 * reports the field type as the property type. It decides serialization by comparing the current
 * value with a custom default supplied at construction. Resetting is refused: CanResetValue
 * returns false and ResetValue throws.
 */
using System;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;
using System.Xml.Serialization;

public abstract partial class OptionsPage : DialogPage
{
    private partial class FieldPropertyDescriptor : PropertyDescriptor
    {
        private readonly OptionsPage owner;
        private readonly System.Reflection.FieldInfo field;
        private readonly object obj;
        private readonly System.Reflection.FieldInfo[] children;
        private readonly object customDefaultValue;
        private readonly PropertyOwner intellisense;
        /// <summary>
        /// Set only for enums with described values; when null, the base converter is used.
        /// </summary>
        private TypeConverter overrideConverter;

        public override TypeConverter Converter
        {
            get
            {
                return overrideConverter ?? base.Converter;
            }
        }

        /// <summary>
        /// The constructor is private, so instances come only from other members of this class.
        /// </summary>
        private FieldPropertyDescriptor(OptionsPage setting, System.Reflection.FieldInfo field, object obj, System.Reflection.FieldInfo[] children, string name, Attribute[] attrs, object defaultValue, PropertyOwner intellisense)
            : base(name, attrs)
        {
            this.owner = setting;
            this.field = field;
            this.obj = obj;
            this.children = children;
            this.overrideConverter = null;
            this.customDefaultValue = defaultValue;
            this.intellisense = intellisense;

            if (field.FieldType.IsEnum)
            {
                EnumTypeConverter converter = new EnumTypeConverter(field.FieldType);
                // Without descriptions the plain enum names are enough, so the base converter is
                // kept.
                if (converter.HasDescriptions)
                    overrideConverter = converter;
            }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            // The owner's runtime type is reported, so the descriptor matches the concrete options
            // page subclass.
            get { return owner.GetType(); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return this.field.FieldType; }
        }

        public override void ResetValue(object component)
        {
            // This throws, consistent with CanResetValue returning false.
            throw new NotSupportedException();
        }

        public override bool ShouldSerializeValue(object component)
        {
            object value = GetValue(component);
            // A missing value or missing default always serializes, because no comparison is
            // possible.
            if (value == null || customDefaultValue == null)
                return true;
            // The value is saved only when it differs from the default: with a default of 5, a
            // value of 5 is skipped and 6 is saved.
            return !value.Equals(customDefaultValue);
        }
    }
}
