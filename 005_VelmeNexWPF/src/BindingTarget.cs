/*
 * Writes a value to whatever a WPF binding points at, rather than replacing the binding. The
 * constructor resolves the binding path to a source object and property. SetValueOrBind tries that
 * first and falls back to setting the element's own property. TrySetValue calls back into
 * SetValueOrBind when the source is itself an element.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Reflection;
using System.Windows;
using System.ComponentModel;

public class BindingTarget
{
	public readonly object Source;

	public readonly PropertyInfo TargetProperty;

	public readonly BindingExpression Expression;

	/// <summary>
	/// For path "A.B.C", A and B are read in turn starting from the data item, and C is looked up
	/// on B's value; any failure along the way leaves the target unbound.
	/// </summary>
	public BindingTarget(BindingExpression expression, object fallbackSource = null)
	{
		Expression = expression;
		if (expression != null)
		{
			try
			{
				string[] array = expression.ParentBinding.Path.Path.Split('.');
				if (array.Length == 1)
				{
					Source = expression.DataItem ?? fallbackSource;
					TargetProperty = Source.GetType().GetProperty(array[0]);
					return;
				}
				object obj = expression.DataItem ?? fallbackSource;
				foreach (string item in array.Take(array.Length - 1))
				{
					PropertyInfo property = obj.GetType().GetProperty(item);
					obj = property.GetValue(obj, new object[0]);
					if (obj == null)
					{
						throw new Exception("No target for " + property.Name);
					}
				}
				TargetProperty = obj.GetType().GetProperty(array.Last());
				Source = obj;
			}
			catch
			{
			}
		}
	}

	public static void SetValueOrBind(FrameworkElement element, DependencyProperty property, object value, SetValueOptions options = SetValueOptions.Current)
	{
		// With the Forced flag, the element's DataContext stands in when the binding has no data
		// item.
		BindingTarget target = new BindingTarget(element.GetBindingExpression(property), (options & SetValueOptions.Forced) != 0 ? element.DataContext : null);
		if (!target.TrySetValue(value) && (options & SetValueOptions.Current) != 0)
		{
			element.SetValue(property, value);
		}
	}

	public bool IsBound
	{
		get
		{
			if (TargetProperty != null)
			{
				return Source != null;
			}
			return false;
		}
	}

	public bool TrySetValue(object value)
	{
		if (!this.IsBound)
		{
			return false;
		}
		if (Source is FrameworkElement frameworkElement)
		{
			// Only a dependency property with the target's name is handled here, so the write goes
			// through that element's own binding in turn.
			foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(frameworkElement, new Attribute[1] { new PropertyFilterAttribute(PropertyFilterOptions.All) }))
			{
				if (!(property.Name == TargetProperty.Name))
				{
					continue;
				}
				DependencyPropertyDescriptor dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(property);
				if (dependencyPropertyDescriptor != null)
				{
					SetValueOrBind(frameworkElement, dependencyPropertyDescriptor.DependencyProperty, value);
					return true;
				}
			}
		}
		// Converts only when the value's type names a converter and the value is not already
		// assignable to the property type.
		if (value?.GetType()?.GetCustomAttributes(typeof(TypeConverterAttribute), inherit: false)?.FirstOrDefault() is TypeConverterAttribute typeConverterAttribute && !TargetProperty.PropertyType.IsInstanceOfType(value))
		{
			if (!(Activator.CreateInstance(Type.GetType(typeConverterAttribute.ConverterTypeName)) is TypeConverter typeConverter))
			{
				throw new Exception("Failed to create a type converter for " + typeConverterAttribute.ConverterTypeName);
			}
			value = typeConverter.ConvertTo(value, TargetProperty.PropertyType);
		}
		TargetProperty.SetValue(Source, value);
		return true;
	}
}
