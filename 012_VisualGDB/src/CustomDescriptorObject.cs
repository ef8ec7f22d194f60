/*
 * Exposes properties of a settings object to a property grid through reflection, one descriptor
 * per supported property. Create filters properties by type and builds display name, category and
 * description attributes. It then picks a plain holder, or a NameMatchHolder for ExpandableValue
 * properties that reads and writes through the value object itself. When the target asks for lazy
 * updates, edits are held in the descriptor and queued on the target until CommitPendingValue
 * writes them to the real object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

[ComVisible(true)]
public partial class CustomDescriptorObject : ICustomTypeDescriptor
{
#region CategoryFilterHolder
	private class CategoryFilterHolder : PropertyDescriptor
	{
		readonly CustomDescriptorObject _Target;
		readonly PropertyInfo _Property;
		readonly object _PropertyObject;
		readonly object _DefaultValue;
		bool _UseSetValue;
		object _SetValue;

		protected CategoryFilterHolder(CustomDescriptorObject obj, PropertyInfo property, object toolingSettings, string name, Attribute[] attrs, object defaultValue)
			: base(name, attrs)
		{
			_Target = obj;
			_Property = property;
			_PropertyObject = toolingSettings;
			_DefaultValue = defaultValue;
		}

		/// <summary>
		/// Returns null for any property type other than int, string, bool, an enum or an
		/// ExpandableValue, so callers must skip null results.
		/// </summary>
		public static CategoryFilterHolder Create(CustomDescriptorObject target, PropertyInfo pi, object obj, object defaults)
		{
			if (pi.PropertyType != typeof(int) && pi.PropertyType != typeof(string) && pi.PropertyType != typeof(bool) &&
				!pi.PropertyType.IsEnum && !typeof(ExpandableValue).IsAssignableFrom(pi.PropertyType))
				return null;

			string displayName = null, description = null;
			var extraAttributes = pi.GetCustomAttributes(typeof(PropertyMetadataAttribute), false);
			if (extraAttributes != null && extraAttributes.Length > 0)
			{
				var di = extraAttributes[0] as PropertyMetadataAttribute;
				if (di != null)
				{
					displayName = di.DisplayName;
					description = di.Description;
				}
			}

			// With no metadata name, the property name is split before each capital after the
			// first, and that capital is lowered: "MaxThreadCount" becomes "Max thread count". The
			// i++ steps past the inserted space so the same capital is not seen twice.
			if (displayName == null)
			{
				displayName = pi.Name;
				for (int i = 0; i < displayName.Length; i++)
				{
					if (i > 0 && char.IsUpper(displayName[i]))
					{
						displayName = displayName.Insert(i++, " ");
						displayName = displayName.Substring(0, i) + char.ToLower(displayName[i]) + displayName.Substring(i + 1);
					}
				}
			}

			var attrs = new List<Attribute>()
			{
				new DisplayNameAttribute(displayName),
				new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)
			};

			var category = pi.GetCustomAttributes(false).FirstOrDefault(a => a is CategoryAttribute) as CategoryAttribute;
			if (category != null)
				attrs.Add(category);

			if (!string.IsNullOrEmpty(description))
				attrs.Add(new DescriptionAttribute(description));

			// With no defaults object the default stays null, and ShouldSerializeValue then always
			// reports true.
			var value = defaults == null ? null : pi.GetValue(defaults, new object[0]);
			if (typeof(ExpandableValue).IsAssignableFrom(pi.PropertyType))
				return new NameMatchHolder(target, pi, obj, pi.Name, attrs.ToArray(), value);
			return new CategoryFilterHolder(target, pi, obj, pi.Name, attrs.ToArray(), value);
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}
		public override Type ComponentType { get { return _PropertyObject.GetType(); } }

		/// <summary>
		/// The component argument is ignored; the value comes from the settings object captured at
		/// creation. While a lazy edit is pending, that edit is returned instead.
		/// </summary>
		public override object GetValue(object component)
		{
			if (_UseSetValue)
			{
				return _SetValue;
			}

			return GetComponentValue();
		}

		protected virtual object GetComponentValue()
		{
			return _Property.GetValue(_PropertyObject, new object[0]);
		}

		public override bool IsReadOnly { get { return !_Property.CanWrite; } }
		public override Type PropertyType { get { return _Property.PropertyType; } }

		public override void ResetValue(object component)
		{
		}

		protected virtual void SetComponentValue(object value)
		{
			_Property.SetValue(_PropertyObject, value, new object[0]);
		}

		/// <summary>
		/// In lazy mode the new value is only cached and queued on the target, and GetValue returns
		/// it from then on. The real property changes only when CommitPendingValue runs.
		/// </summary>
		public override void SetValue(object component, object value)
		{
			if (_Target.UseLazyPropertyPageUpdate)
			{
				_UseSetValue = true;
				_SetValue = value;
				_Target.AddPropertyGridUpdateAction(this, component, value);
			}
			else
				SetComponentValue(value);
		}

		/// <summary>
		/// Example: value 5 with default 5 gives false; value 6 gives true, as does a null on
		/// either side.
		/// </summary>
		public override bool ShouldSerializeValue(object component)
		{
			var value = GetValue(component);
			if (value == null || _DefaultValue == null)
				return true;
			var r = !value.Equals(_DefaultValue);
			return r;
		}

		/// <summary>
		/// Writes the cached edit once and clears the flag, so a second call does nothing until the
		/// next lazy SetValue.
		/// </summary>
		public void CommitPendingValue()
		{
			if (_UseSetValue)
			{
				SetComponentValue(_SetValue);
				_UseSetValue = false;
			}
		}
	}
#endregion

#region NameMatchHolder
	private class NameMatchHolder : CategoryFilterHolder
	{
		readonly ExpandableValue _ExpandableValue;
		readonly ValueConverter _ValueConverter;

		public NameMatchHolder(CustomDescriptorObject obj, PropertyInfo pi, object toolingSettings, string name, Attribute[] attrs, object value)
			: base(obj, pi, toolingSettings, name, attrs, value)
		{
			// The ExpandableValue instance is read once here and used for every later get and set,
			// so the property must already hold a non-null value when the descriptor is built.
			_ExpandableValue = (ExpandableValue)pi.GetValue(toolingSettings, new object[0]);
			if (_ExpandableValue == null)
				throw new Exception(pi.Name + " must not be null");

			_ValueConverter = new ValueConverter(_ExpandableValue);
		}

		public override TypeConverter Converter { get { return _ValueConverter; } }

		protected override object GetComponentValue()
		{
			return _ExpandableValue.SerializableValue;
		}
		/// <summary>
		/// A StandardValue, or text that the converter parses into one, is resolved against the
		/// current value's string before storing. Anything that fails to parse is passed on
		/// unchanged.
		/// </summary>
		public override void SetValue(object component, object value)
		{
			if (value != null)
			{
				var parsed = value as StandardValue ?? _ValueConverter.ParseValue(value.ToString());
				if (parsed != null)
					value = parsed.Resolve(GetValue(component)?.ToString());
			}
			base.SetValue(component, value);
		}

		protected override void SetComponentValue(object value)
		{
			string strValue = value as string;
			if (strValue != null)
			{
				// A string is swapped for the first available value whose ToString matches it,
				// falling back to the string itself. AvailableValues must return an object array
				// or the cast throws.
				_ExpandableValue.SerializableValue = ((object[])_ExpandableValue.AvailableValues()).FirstOrDefault(v => v.ToString() == strValue) ?? value;
			}
			else
				_ExpandableValue.SerializableValue = value;
		}

		public override bool ShouldSerializeValue(object component)
		{
			return !_ExpandableValue.Empty(GetValue(component));
		}

		/// <summary>
		/// Writable even when the property has no setter, because writes go to the held
		/// ExpandableValue rather than through the property.
		/// </summary>
		public override bool IsReadOnly { get { return false; } }
	}
#endregion
}
