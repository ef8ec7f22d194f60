/*
 * Wraps the readable properties of a storage object as property descriptors so that a property
 * grid can show and edit them. CreateDescriptor filters by property type, derives a display name
 * and attributes, and picks either the plain descriptor or a selectable-value subclass. When the
 * owning bag has StoreValuesSilently set, edits are held as pending values and reported to the
 * bag, and they reach the underlying property only when CommitPendingValue is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;

[ComVisible(true)]
public partial class ReflectedPropertyBag : ICustomTypeDescriptor
{
	class CategoryAttributeHolder : PropertyDescriptor
	{
		protected CategoryAttributeHolder(ReflectedPropertyBag parent,System.Reflection.PropertyInfo property,object obj,string name,Attribute[] attributes,object defaultValue)
			: base(name, attributes)
		{
			owner=parent;
			propertyInfo=property;
			component=obj;
			this.defaultValue=defaultValue;
		}

		/// <summary>
		/// Returns null for any property type other than int, string, bool, an enum or an
		/// ISelectableValue implementation, so callers must skip null results.
		/// </summary>
		public static CategoryAttributeHolder CreateDescriptor(ReflectedPropertyBag parent,System.Reflection.PropertyInfo property,object storage,object defaultInstance)
		{
			if(property.PropertyType!=typeof(int) && property.PropertyType!=typeof(string) && property.PropertyType!=typeof(bool) && !property.PropertyType.IsEnum && !typeof(ISelectableValue).IsAssignableFrom(property.PropertyType))
				return null;
			
			string name=null,category=null;
			object[] info=property.GetCustomAttributes(typeof(LocalizedDisplayAttribute), false);
			if(info!=null && info.Length>0 && info[0] is LocalizedDisplayAttribute)
			{
				name=(info[0] as LocalizedDisplayAttribute).Name;
				// The attribute's Description is kept in category and later becomes a
				// DescriptionAttribute, not a CategoryAttribute.
				category=(info[0] as LocalizedDisplayAttribute).Description;
			}
			
			if(name==null)
			{
				name=property.Name;
				// Turns PascalCase into spaced lowercase words, for example MaxBufferSize: at
				// index 3 a space is inserted and i moves to the B, which is lowered to give "Max
				// bufferSize", and the S at index 10 then gives "Max buffer size".
				for(int i = 0; i < name.Length; i++)
					if(i>0 && char.IsUpper(name[i]))
					{
						name=name.Insert(i++, " ");
						name=name.Substring(0, i)+char.ToLower(name[i])+name.Substring(i+1);
					}
			}

			List<Attribute> attributes=new List<Attribute>(){new DisplayNameAttribute(name),new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)};
			CategoryAttribute cat=property.GetCustomAttributes(false).FirstOrDefault(a=>a is CategoryAttribute) as CategoryAttribute;
			if(cat!=null)
				attributes.Add(cat);
			if(!string.IsNullOrEmpty(category))
				attributes.Add(new DescriptionAttribute(category));
			// Without a default instance the default stays null, which makes ShouldSerializeValue
			// always return true for this descriptor.
			object defaultValue=defaultInstance==null ? null : property.GetValue(defaultInstance,new object[0]);
			if(typeof(ISelectableValue).IsAssignableFrom(property.PropertyType))
				return new SelectablePropertyDescriptor(parent,property,storage,property.Name,attributes.ToArray(),defaultValue);
			return new CategoryAttributeHolder(parent,property,storage,property.Name,attributes.ToArray(),defaultValue);
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType { get { return component.GetType(); } }

		public override object GetValue(object component)
		{
			// While an edit is pending, readers see that value rather than the property's current
			// one.
			if(hasPendingValue)
				return pendingValue;
			else
				return GetComponentValue();
		}

		protected virtual object GetComponentValue()
		{
			return propertyInfo.GetValue(component,new object[0]);
		}

		public override bool IsReadOnly
		{
			// SelectablePropertyDescriptor overrides this to false, because it writes through the
			// selectable value and not through this property's setter.
			get { return !propertyInfo.CanWrite; }
		}

		public override Type PropertyType { get { return propertyInfo.PropertyType; } }

		public override void ResetValue(object component)
		{
			throw new NotSupportedException();
		}

		protected virtual void SetComponentValue(object value)
		{
			propertyInfo.SetValue(component,value,new object[0]);
		}

		public override void SetValue(object component, object value)
		{
			// In silent mode the value is stored as pending and passed to the owner, and the
			// property itself is left untouched until CommitPendingValue runs; otherwise it is
			// written at once.
			if (owner.StoreValuesSilently)
			{
				hasPendingValue = true;
				pendingValue = value;
				owner.SetPropertyValue(this, component, value);
			}
			else
				SetComponentValue(value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			object value=GetValue(component);
			if(value==null || defaultValue==null)
				return true;
			
			return !value.Equals(defaultValue);
		}

		public void CommitPendingValue()
		{
			// Does nothing when no value is pending, and clears the flag after writing, so a
			// second call does not write again.
			if(hasPendingValue)
			{
				SetComponentValue(pendingValue);
				hasPendingValue=false;
			}
		}

		ReflectedPropertyBag owner;
		System.Reflection.PropertyInfo propertyInfo;
		object component;
		object defaultValue;
		bool hasPendingValue;
		object pendingValue;
	}

	class SelectablePropertyDescriptor : CategoryAttributeHolder
	{
		public SelectablePropertyDescriptor(ReflectedPropertyBag parent,System.Reflection.PropertyInfo property,object storage,string name,Attribute[] attributes,object defaultValue)
			: base(parent,property,storage,name,attributes,defaultValue)
		{
			// Reads the selectable object once, so the property must already hold a non-null
			// instance when descriptors are built; the descriptor keeps this instance afterwards.
			selectableValue=(ISelectableValue)property.GetValue(storage,new object[0]);
			if(selectableValue==null)
				throw new Exception(string.Format("{0} must not be null",property.Name));
			converter=new SelectableValueConverter(selectableValue);
		}

		public override TypeConverter Converter { get { return converter; } }

		protected override object GetComponentValue()
		{
			return selectableValue.GetSelectedValue();
		}

		public override void SetValue(object component, object value)
		{
			if(value!=null)
			{
				// A ValueMapping is used directly, or else one is parsed from the value's text;
				// when either is found, it converts back using the current value's string, and
				// otherwise the value passes through unchanged before the base applies pending or
				// immediate storage.
				ValueMapping there=(value as ValueMapping)??converter.ParseString(value.ToString());
				if(there!=null)
					value=there.ConvertBack(GetValue(component)?.ToString());
			}
			base.SetValue(component,value);
		}

		protected override void SetComponentValue(object value)
		{
			string str = value as string;
			if (str != null)
			{
				// The cast requires GetAvailableValues to return an object[]; the first entry
				// whose ToString equals the string is selected, and if none matches, the raw
				// string is passed on.
				selectableValue.SetSelectedValue(((object[])selectableValue.GetAvailableValues()).FirstOrDefault(v => v.ToString() == str) ?? value);
				return;
			}

			selectableValue.SetSelectedValue(value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			// Ignores the stored defaultValue and defers entirely to the selectable object's own
			// notion of its default.
			return !selectableValue.IsDefaultValue(GetValue(component));
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		ISelectableValue selectableValue;
		SelectableValueConverter converter;
	}
}
