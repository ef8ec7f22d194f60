using System;

public partial class PropertyDescriptorProvider
{
	/// <summary>
	/// A property entry of the grid that reads and writes its value through ReadValue and
	/// WriteValue on a target object. IsValueNotDefault tells whether a value equals the default
	/// (such values are shown plain, all others in bold); value lists are committed at once even
	/// when the grid delays commits.
	/// </summary>
	private abstract class AdvancedPropertyDescriptor : WrappedPropertyDescriptor
	{
		protected AdvancedPropertyDescriptor(PropertyDescriptorProvider ctx, object target, string name, Attribute[] attributes)
			: base(ctx, target, name, attributes)
		{
		}

		/// <summary>The object whose property this entry shows.</summary>
		protected object Target => source;

		protected abstract object ReadValue();

		protected abstract void WriteValue(object value);

		/// <summary>True when the value is picked from a list of suggestions.</summary>
		protected virtual bool IsValueList => false;

		/// <summary>True when the value equals the property's default.</summary>
		protected virtual bool IsValueNotDefault(object value)
		{
			return false;
		}

		protected override object GetRawValue()
		{
			return ReadValue();
		}

		protected override void SetRawValue(object value)
		{
			WriteValue(value);
		}

		protected override bool IsEmptyValue(object value)
		{
			return IsValueNotDefault(value);
		}

		protected override bool IsForcedImmediate => IsValueList;
	}
}
