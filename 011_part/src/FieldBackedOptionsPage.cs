/*
 * Describes one field of an options page as an editable property whose type is the field's type
 * and whose component type is the owning page's runtime type. Values cannot be reset:
 * CanResetValue reports false and ResetValue throws. Whether a value is persisted depends on
 * comparing the current value from GetValue against the default captured at construction.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Microsoft.VisualStudio.Shell;

public abstract partial class FieldBackedOptionsPage : DialogPage
{
	private partial class FieldPropertyDescriptor : PropertyDescriptor
	{
		private FieldPropertyDescriptor(FieldBackedOptionsPage owner,FieldInfo fieldInfo,object component,FieldInfo[] fieldInfos,string name,Attribute[] attributes,object defaultValue,SettingsSection settingsSection)
			: base(name, attributes)
		{
			this.owner=owner;
			this.fieldInfo=fieldInfo;
			this.component=component;
			this.fieldInfos=fieldInfos;
			this.defaultValue=defaultValue;
			this.settingsSection=settingsSection;
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType { get { return owner.GetType(); } }

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override Type PropertyType { get { return fieldInfo.FieldType; } }

		public override void ResetValue(object component)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Any null on either side means the value is written, so a property built without a
		/// default always serializes; otherwise it is skipped only when Equals matches, e.g.
		/// current 5 against default 5 returns false.
		/// </summary>
		public override bool ShouldSerializeValue(object component)
		{
			object value=GetValue(component);
			if(value==null || defaultValue==null)
				return true;

			return !value.Equals(defaultValue);
		}

		FieldBackedOptionsPage owner;
		FieldInfo fieldInfo;
		object component;
		FieldInfo[] fieldInfos;
		object defaultValue;
		SettingsSection settingsSection;
	}
}
