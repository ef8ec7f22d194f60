/*
 * Property-grid descriptor backed by a field of an options page, storing the field, its container
 * object, the chain of fields leading to it, a default value and extra field info. The page type
 * is reported as the component type. The descriptor is always writable, reset is not supported,
 * and a value is serialized whenever it differs from the default or either one is null.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Microsoft.VisualStudio.Shell;

public abstract partial class OptionsPage : DialogPage
{
	private partial class FieldPropertyDescriptor : PropertyDescriptor
	{
		readonly OptionsPage _Page;
		readonly FieldInfo _Field;
		readonly object _Container;
		readonly FieldInfo[] _FieldPath;
		readonly object _DefaultValue;
		readonly OptionFieldInfo _Info;

		private FieldPropertyDescriptor(OptionsPage page, FieldInfo field, object container, FieldInfo[] fieldPath, string name, Attribute[] attrs, object defaultValue, OptionFieldInfo info)
			: base(name, attrs)
		{
			_Page = page;
			_Field = field;
			_Container = container;
			_FieldPath = fieldPath;
			_DefaultValue = defaultValue;
			_Info = info;
		}

		/// <summary>
		/// Reset is refused here and ResetValue does nothing, so values can only be changed by
		/// setting them.
		/// </summary>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType { get { return _Page.GetType(); } }

		public override bool IsReadOnly { get { return false; } }

		public override Type PropertyType { get { return _Field.FieldType; } }

		public override void ResetValue(object component)
		{
		}

		/// <summary>
		/// Example: a field equal to its default is not serialized; a null value or a null default
		/// always is.
		/// </summary>
		public override bool ShouldSerializeValue(object component)
		{
			var value = GetValue(component);
			if (value == null || _DefaultValue == null)
				return true;
			var r = !value.Equals(_DefaultValue);
			return r;
		}
	}
}
