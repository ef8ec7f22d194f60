/*
 * Property descriptor that presents a reflected field as a property of an OptionsPage, so a
 * property grid can show it. It holds the field, an object passed in with it, a related field
 * array, a default value and a FieldGroup converter. It reports the field's type as the property
 * type and the page's type as the component type. It is never read-only and cannot be reset.
 * ShouldSerializeValue compares the current value with the stored default and treats null on
 * either side as worth saving.
 */
using System;

public abstract partial class OptionsPage : Microsoft.VisualStudio.Shell.DialogPage
{
	private partial class FieldPropertyDescriptor : System.ComponentModel.PropertyDescriptor
	{
		private OptionsPage component;
		private System.Reflection.FieldInfo fieldVal;
		private object fieldOwner;
		private System.Reflection.FieldInfo[] stringListProperty;
		private object propertyDefaultValue;
		private FieldGroup cachedTypeConverter;

		private FieldPropertyDescriptor(OptionsPage built, System.Reflection.FieldInfo field, object defaultFieldValue, System.Reflection.FieldInfo[] stringListProp, string name, System.Attribute[] attrs, object defaultVal, FieldGroup enumConverter) : base(name, attrs)
		{
			this.fieldVal = field;
			this.fieldOwner = defaultFieldValue;
			this.stringListProperty = stringListProp;
			this.propertyDefaultValue = defaultVal;
			this.component = built;
			this.cachedTypeConverter = enumConverter;
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType
		{
			get { return this.component.GetType(); }
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override Type PropertyType
		{
			get { return fieldVal.FieldType; }
		}

		public override void ResetValue(object component)
		{
		}

		public override bool ShouldSerializeValue(object component)
		{
			object cur = this.GetValue(component);
			if (cur == null || propertyDefaultValue == null)
				return true;

			bool res = !cur.Equals(propertyDefaultValue);
			return res;
		}
	}
}
