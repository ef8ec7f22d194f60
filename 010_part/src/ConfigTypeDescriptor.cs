/*
 * Exposes a settings object's properties to a property grid through reflection-based descriptors.
 * CreateDescriptor filters each property by type, builds its display name, category and
 * description, and picks the plain or ComplexValue descriptor. When the owner's m flag is set,
 * writes are held as pending and reported to the owner's i, and CommitPendingValue must be called
 * later to apply them. Serialization is judged against a default read from a separate object or,
 * for complex values, by the value's own h_2 check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

[System.Runtime.InteropServices.ComVisible(true)]
public partial class ConfigTypeDescriptor : System.ComponentModel.ICustomTypeDescriptor
{
	private class CategoryFilters : System.ComponentModel.PropertyDescriptor
	{
		private ConfigTypeDescriptor addrForPropertyValue;
		private System.Reflection.PropertyInfo info;
		private object dataOwner;
		private object extraInfo;
		/// <summary>
		/// True between a deferred SetValue and CommitPendingValue; while it is set, GetValue
		/// returns the held value instead of reading the data owner.
		/// </summary>
		private bool hasPendingValue;
		private object addrToDisplayIfSetOfObjects;

		protected CategoryFilters(ConfigTypeDescriptor owner, System.Reflection.PropertyInfo info, object dataOwner, string name, System.Attribute[] attributes, object originalDefault) : base(name, attributes)
		{
			this.addrForPropertyValue = owner;
			this.info = info;
			this.dataOwner = dataOwner;
			this.extraInfo = originalDefault;
		}

		public static ConfigTypeDescriptor.CategoryFilters CreateDescriptor(ConfigTypeDescriptor owner, System.Reflection.PropertyInfo property, object dataOwner, object defaultsSource)
		{
			// Only int, string, bool, enum and ComplexValue properties get a descriptor, and any
			// other type yields null.
			if (property.PropertyType != typeof(int) && property.PropertyType != typeof(string) && property.PropertyType != typeof(bool) && property.PropertyType.IsEnum == false && typeof(ComplexValue).IsAssignableFrom(property.PropertyType) == false)
				return null;

			string extraInfo = null;
			string description = null;
			object[] attr1 = property.GetCustomAttributes(typeof(PropertyMetadata), false);
			if (attr1 != null && attr1.Length > 0 && attr1[0] is PropertyMetadata)
			{
				extraInfo = (attr1[0] as PropertyMetadata).b;
				description = (attr1[0] as PropertyMetadata).a;
			}

			// Without metadata, each capital after the first letter gets a space before it and is
			// lowered. For MaxCount at i=3, 'C' gets a space ("Max Count"), i moves to 4 and the
			// letter becomes 'c', giving "Max count". The i++ stops the loop from meeting the same
			// capital again.
			string name = extraInfo;
			if (name == null)
			{
				name = property.Name;
				for (int i = 0; i < name.Length; i++)
				{
					if (i > 0 && char.IsUpper(name[i]))
					{
						name = name.Insert(i++, " ");
						name = name.Substring(0, i) + char.ToLower(name[i]).ToString() + name.Substring(i + 1);
					}
				}
			}

			List<Attribute> lst = new List<Attribute>(new Attribute[] { new DisplayNameAttribute(name), new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible) });
			CategoryAttribute cat = property.GetCustomAttributes(false).FirstOrDefault(o => o is CategoryAttribute) as CategoryAttribute;
			if (cat != null)
				lst.Add(cat);

			if (!string.IsNullOrEmpty(description))
				lst.Add(new DescriptionAttribute(description));

			// The default is read once here. A null defaultsSource leaves it null, and
			// ShouldSerializeValue then always returns true.
			object originalDefault = (defaultsSource == null) ? null : property.GetValue(defaultsSource, null);
			if (typeof(ComplexValue).IsAssignableFrom(property.PropertyType))
				return new ComplexPropertyDescriptor(owner, property, dataOwner, property.Name, lst.ToArray(), originalDefault);

			return new ConfigTypeDescriptor.CategoryFilters(owner, property, dataOwner, property.Name, lst.ToArray(), originalDefault);
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType
		{
			get { return dataOwner.GetType(); }
		}

		public override object GetValue(object component)
		{
			if (hasPendingValue)
				return addrToDisplayIfSetOfObjects;
			return GetBaseValue();
		}

		protected virtual object GetBaseValue()
		{
			return info.GetValue(dataOwner, null);
		}

		public override bool IsReadOnly
		{
			get { return !info.CanWrite; }
		}

		public override Type PropertyType
		{
			get { return info.PropertyType; }
		}

		public override void ResetValue(object component)
		{
		}

		protected virtual void SetBaseValue(object value)
		{
			info.SetValue(dataOwner, value, null);
		}

		public override void SetValue(object component, object value)
		{
			// In deferred mode the data object is left untouched until CommitPendingValue runs.
			if (addrForPropertyValue.m)
			{
				hasPendingValue = true;
				addrToDisplayIfSetOfObjects = value;
				addrForPropertyValue.i(this, component, value);
			}
			else SetBaseValue(value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			object cur = GetValue(component);
			// If there is no current value or no recorded default, the value is always treated as
			// worth saving.
			if (cur == null || extraInfo == null)
				return true;
			bool res = !cur.Equals(extraInfo);
			return res;
		}

		public void CommitPendingValue()
		{
			if (hasPendingValue)
			{
				SetBaseValue(addrToDisplayIfSetOfObjects);
				hasPendingValue = false;
			}
		}
	}

	private class ComplexPropertyDescriptor : ConfigTypeDescriptor.CategoryFilters
	{
		private ComplexValue defaultValue;
		private ConfigTypeDescriptor.ValueLookup stcListPropertyHelper;

		public ComplexPropertyDescriptor(ConfigTypeDescriptor owner, System.Reflection.PropertyInfo info, object dataOwner, string name, System.Attribute[] attributes, object originalDefault) : base(owner, info, dataOwner, name, attributes, originalDefault)
		{
			// The instance is read once from the data owner and serves every later get and set, so
			// the property must be non-null at construction.
			defaultValue = (ComplexValue)info.GetValue(dataOwner, null);
			if (defaultValue == null)
				throw new System.Exception(info.Name + " must not be null");
			stcListPropertyHelper = new ConfigTypeDescriptor.ValueLookup(defaultValue);
		}

		public override System.ComponentModel.TypeConverter Converter
		{
			get { return stcListPropertyHelper; }
		}

		protected override object GetBaseValue()
		{
			return defaultValue.c_2();
		}

		public override void SetValue(object component, object value)
		{
			if (value != null)
			{
				// A value that is already a ValueConverter is used as it is; otherwise the
				// converter's c looks one up by the value's text. When one is found, its b
				// receives the current value's text, and the result replaces value.
				ValueConverter enumVal = value as ValueConverter ?? stcListPropertyHelper.c(value.ToString());
				if (enumVal != null)
					value = enumVal.b(GetValue(component)?.ToString());
			}

			base.SetValue(component, value);
		}

		protected override void SetBaseValue(object value)
		{
			string strVal = value as string;
			// A string is matched by ToString against the object[] from e_2, so the matching item
			// is stored; if nothing matches, the raw string is stored.
			if (strVal != null)
				defaultValue.a_2(((object[])defaultValue.e_2()).FirstOrDefault(o => o.ToString() == strVal) ?? value);
			else
				defaultValue.a_2(value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			// Uses the ComplexValue's own h_2 check on the current value rather than the captured
			// default.
			return !defaultValue.h_2(GetValue(component));
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}
	}
}
