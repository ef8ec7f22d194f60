/*
 * Exposes properties of a target object to property grids as PropertyDescriptors, and can hold
 * writes back until they are committed. CreateDescriptor checks a property's type, builds its
 * display attributes and reads its default value. It then returns either the plain descriptor or
 * the named-value one. GetValue and SetValue go through ReadPropertyValue and WritePropertyValue,
 * which the named subclass overrides so that reads and writes go to a SelectableValue holder.
 * While the owner's DeferChanges is set, SetValue stores the value as pending and notifies the
 * owner. GetValue returns that pending value until CommitPendingValue writes it to the property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

[ComVisible( true )]
public partial class DescribedObject : ICustomTypeDescriptor
{
    /// <summary>
    /// Represents a PropertyDescriptor for a property of the described object.
    /// Writes may be held back until they are committed.
    /// </summary>
    private class PropertyDescriptorBase : PropertyDescriptor
    {
        /// <summary>
        /// Supplies the DeferChanges switch that SetValue reads, and receives OnValueChangeDeferred
        /// when a write is held back.
        /// </summary>
        private readonly DescribedObject _owner;
        private readonly PropertyInfo    _property;
        /// <summary>
        /// The object whose property is read and written; GetValue and SetValue do not use their
        /// component arguments for this.
        /// </summary>
        private readonly object          _target;
        /// <summary>
        /// The default that ShouldSerializeValue compares against; when it is null, the value
        /// always counts as changed.
        /// </summary>
        private readonly object          _default;
        /// <summary>
        /// Kept apart from _pendingValue so that a held-back null is still returned by GetValue and
        /// written by CommitPendingValue.
        /// </summary>
        private bool                     _hasPendingValue;
        private object                   _pendingValue;

        protected PropertyDescriptorBase( DescribedObject owner, PropertyInfo property, object target, string name, Attribute[] attrs, object defaultValue )
            : base( name, attrs )
        {
            _owner    = owner;
            _property = property;
            _target   = target;
            _default  = defaultValue;
        } /* PropertyDescriptorBase..ctor() */

        /// <summary>
        /// Creates a descriptor for a property of a supported type, or returns null.
        /// The default value is read from the defaults object, if one is given.
        /// </summary>
        public static PropertyDescriptorBase CreateDescriptor( DescribedObject owner, PropertyInfo property, object target, object defaults )
        {
            Type propertyType = property.PropertyType;
            // Only int, string, bool, enum and SelectableValue-derived properties are described;
            // callers must skip the null that any other type gets.
            if( propertyType != typeof( int ) && propertyType != typeof( string ) && propertyType != typeof( bool ) && !propertyType.IsEnum && !typeof( SelectableValue ).IsAssignableFrom( propertyType ) )
                return null;

            string displayName = null;
            string description = null;
            object[] textAttributes = property.GetCustomAttributes( typeof( PropertyTextAttribute ), false );
            if( textAttributes != null && textAttributes.Length != 0 && textAttributes[0] is PropertyTextAttribute )
            {
                displayName = ( textAttributes[0] as PropertyTextAttribute ).DisplayName;
                description = ( textAttributes[0] as PropertyTextAttribute ).Description;
            }

            if( displayName == null )
            {
                displayName = property.Name;
                // Splits the name before each capital after the first and lowercases that capital.
                // For MaxLineCount, the L at index 3 gives "Max lineCount" and i is moved past the
                // space; the C, now at index 8, then gives "Max line count".
                for( int i = 0; i < displayName.Length; i++ )
                {
                    if( i > 0 && char.IsUpper( displayName[i] ) )
                    {
                        displayName = displayName.Insert( i++, " " );
                        displayName = displayName.Substring( 0, i ) + char.ToLower( displayName[i] ).ToString() + displayName.Substring( i + 1 );
                    }
                }
            }

            List<Attribute> attributes = new List<Attribute>
            {
                new DisplayNameAttribute( displayName ),
                new DesignerSerializationVisibilityAttribute( DesignerSerializationVisibility.Visible )
            };

            // Only a CategoryAttribute declared on the property itself is carried over, and only
            // the first one found.
            CategoryAttribute category = property.GetCustomAttributes( false ).FirstOrDefault( attr => attr is CategoryAttribute ) as CategoryAttribute;
            if( category != null )
                attributes.Add( category );

            if( !string.IsNullOrEmpty( description ) )
                attributes.Add( new DescriptionAttribute( description ) );

            // The default is read through the same PropertyInfo, so defaults must be an instance
            // of a type that has this property.
            object defaultValue = defaults == null ? null : property.GetValue( defaults, new object[0] );

            // SelectableValue properties get the named descriptor, which reads and writes through
            // the holder instead of the property's getter and setter.
            if( typeof( SelectableValue ).IsAssignableFrom( propertyType ) )
                return new NamedPropertyDescriptor( owner, property, target, property.Name, attributes.ToArray(), defaultValue );

            return new PropertyDescriptorBase( owner, property, target, property.Name, attributes.ToArray(), defaultValue );
        } /* PropertyDescriptorBase PropertyDescriptorBase.CreateDescriptor() */

        public override bool CanResetValue( object component ) { return false; }
        public override Type ComponentType { get { return _target.GetType(); } }

        public override object GetValue( object component )
        {
            // A held-back value hides the real one until CommitPendingValue runs, so the grid
            // shows what was entered.
            if( _hasPendingValue )
                return _pendingValue;

            return ReadPropertyValue();
        } /* object PropertyDescriptorBase.GetValue() */

        protected virtual object ReadPropertyValue()
        {
            return _property.GetValue( _target, new object[0] );
        } /* object PropertyDescriptorBase.ReadPropertyValue() */

        /// <summary>
        /// Write access follows whether the property has a setter; the named subclass overrides
        /// this.
        /// </summary>
        public override bool IsReadOnly { get { return !_property.CanWrite; } }
        public override Type PropertyType { get { return _property.PropertyType; } }
        public override void ResetValue( object component ) { }

        protected virtual void WritePropertyValue( object value )
        {
            _property.SetValue( _target, value, new object[0] );
        } /* void PropertyDescriptorBase.WritePropertyValue() */

        public override void SetValue( object component, object value )
        {
            // With deferral on, the value is only recorded and reported to the owner; nothing
            // reaches the target until CommitPendingValue.
            if( _owner.DeferChanges )
            {
                _hasPendingValue = true;
                _pendingValue    = value;
                _owner.OnValueChangeDeferred( this, component, value );
                return;
            }

            WritePropertyValue( value );
        } /* void PropertyDescriptorBase.SetValue() */

        public override bool ShouldSerializeValue( object component )
        {
            object actual = GetValue( component );

            // A null on either side counts as a difference, so such values are always serialized.
            if( actual == null || _default == null )
                return true;

            // Equals compares the boxed values, so an int of 5 against a default of 5 gives false.
            bool ret = !actual.Equals( _default );
            return ret;
        } /* bool PropertyDescriptorBase.ShouldSerializeValue() */

        /// <summary>
        /// Writes a value held back by SetValue to the property.
        /// </summary>
        public void CommitPendingValue()
        {
            // Does nothing when no value is held back. The flag is cleared only after the write
            // returns, so if the setter throws, the value stays pending.
            if( _hasPendingValue )
            {
                WritePropertyValue( _pendingValue );
                _hasPendingValue = false;
            }
        } /* void PropertyDescriptorBase.CommitPendingValue() */
    } /* class PropertyDescriptorBase */

    /// <summary>
    /// Represents a PropertyDescriptor for a property whose value is picked from a set of named values.
    /// </summary>
    private class NamedPropertyDescriptor : PropertyDescriptorBase
    {
        private readonly SelectableValue          _holder;
        private readonly SelectableValueConverter _converter;

        public NamedPropertyDescriptor( DescribedObject owner, PropertyInfo property, object target, string name, Attribute[] attrs, object defaultValue )
            : base( owner, property, target, name, attrs, defaultValue )
        {
            // The holder is fetched once and used for every later read and write, so if the
            // property is later given a new object, this descriptor does not see it; a null holder
            // fails construction.
            _holder = (SelectableValue)property.GetValue( target, new object[0] );
            if( _holder == null )
                throw new Exception( property.Name + " must not be null" );

            _converter = new SelectableValueConverter( _holder );
        } /* NamedPropertyDescriptor..ctor() */

        public override TypeConverter Converter { get { return _converter; } }

        protected override object ReadPropertyValue()
        {
            return _holder.GetValue();
        } /* object NamedPropertyDescriptor.ReadPropertyValue() */

        public override void SetValue( object component, object value )
        {
            if( value != null )
            {
                // A ValueEdit, or one the converter parses from the value's text, is applied to
                // the text of the current value (a pending one included) to give the new value.
                // With no edit, the value passes through unchanged.
                ValueEdit edit = value as ValueEdit ?? _converter.ParseEdit( value.ToString() );
                if( edit != null )
                    value = edit.Apply( GetValue( component )?.ToString() );
            }

            base.SetValue( component, value );
        } /* void NamedPropertyDescriptor.SetValue() */

        protected override void WritePropertyValue( object value )
        {
            string name = value as string;
            if( name != null )
            {
                // A string is matched against the allowed values by their ToString text, and the
                // string itself is stored when nothing matches. GetAllowedValues must return an
                // object array, or the cast throws.
                _holder.SetValue( ( (object[])_holder.GetAllowedValues() ).FirstOrDefault( candidate => candidate.ToString() == name ) ?? value );
                return;
            }

            _holder.SetValue( value );
        } /* void NamedPropertyDescriptor.WritePropertyValue() */

        public override bool ShouldSerializeValue( object component )
        {
            // Whether a value is the default is decided by the holder, not by the default value
            // read in CreateDescriptor.
            return !_holder.IsDefault( GetValue( component ) );
        } /* bool NamedPropertyDescriptor.ShouldSerializeValue() */

        /// <summary>
        /// Always writable, because writes go to the holder rather than to the property's setter.
        /// </summary>
        public override bool IsReadOnly { get { return false; } }
    } /* class NamedPropertyDescriptor */
} /* class DescribedObject */
