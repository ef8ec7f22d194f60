/*
 * Presents a field of an object as a property in the options page's property grid. The descriptor
 * keeps the page, the target object, the field and a default value. It reports the page's type as
 * its component type and the field's type as its property type, is always writable and cannot be
 * reset.
 */
using System;
using System.ComponentModel;
using System.Reflection;

public abstract partial class OptionsDialogPage : Microsoft.VisualStudio.Shell.DialogPage
{
    /// <summary>
    /// Represents a PropertyDescriptor for fields.
    /// </summary>
    private partial class FieldPropertyDescriptor : PropertyDescriptor
    {
        private readonly OptionsDialogPage   _page;
        private readonly object              _obj;
        private readonly FieldInfo[]         _parameter;
        private readonly object              _default;
        private readonly OptionsPageSettings _settings;

        private FieldInfo Property { get; }

        private FieldPropertyDescriptor( OptionsDialogPage page, FieldInfo member, object obj, FieldInfo[] parameters, string name, Attribute[] attrs, object defaultValue, OptionsPageSettings settings )
            : base( name, attrs )
        {
            _page      = page;
            Property   = member;
            _obj       = obj;
            _parameter = parameters;
            _default   = defaultValue;
            _settings  = settings;
        } /* FieldPropertyDescriptor..ctor() */

        public override bool CanResetValue( object component ) { return false; }
        public override Type ComponentType { get { return _page.GetType(); } }
        public override bool IsReadOnly { get { return false; } }
        public override Type PropertyType { get { return Property.FieldType; } }
        public override void ResetValue( object component ) { }
        /// <summary>
        /// Compares the value from GetValue with the default. A null on either side always
        /// serializes; otherwise equal values, such as 5 and 5, are left out.
        /// </summary>
        public override bool ShouldSerializeValue( object component )
        {
            object actual = GetValue( component );

            if( actual == null || _default == null )
                return true;

            bool ret = !actual.Equals( _default );
            return ret;
        } /* bool FieldPropertyDescriptor.ShouldSerializeValue() */
    } /* class FieldPropertyDescriptor */
} /* class OptionsDialogPage */
