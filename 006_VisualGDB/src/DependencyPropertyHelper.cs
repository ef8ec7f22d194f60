/*
 * Writes a new value back to the source that a control's WPF binding points at, or else to the
 * control's own dependency property. The constructor resolves the binding path to an end object
 * and a reflected property. Commit builds a resolver from a control's binding, and TryWriteBack
 * performs the write, recursing into Commit when the end property is an element's dependency
 * property.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

/// <summary>
/// The class handles binding resolution and updating the corresponding property of control
/// </summary>
public class DependencyPropertyHelper
{
	public readonly PropertyInfo Property;
	public readonly BindingExpression Expression;
	public readonly object Target;

	/// <summary>
	/// A null expression or any exception while walking the path is swallowed, leaving Property or
	/// Target null so that SUCCESS reports false.
	/// </summary>
	public DependencyPropertyHelper(BindingExpression expression, object fallbackTarget = null)
	{
		Expression = expression;
		if (expression == null)
			return;

		try
		{
			var path = expression.ParentBinding.Path.Path.Split('.');
			if (path.Length == 1)
			{
				Target = expression.DataItem ?? fallbackTarget;
				if (Target != null)
					Property = Target.GetType().GetProperty(path[0]);
			}
			else
			{
				// Every path segment but the last is read as a property value. For example, the
				// path "Settings.Width" reads DataItem.Settings, and Width is then resolved on
				// that object, which becomes Target.
				var propertyChainMember = expression.DataItem ?? fallbackTarget;
				foreach (var sz in path.Take(path.Length - 1))
				{
					var pi = propertyChainMember.GetType().GetProperty(sz);
					propertyChainMember = pi.GetValue(propertyChainMember, new object[0]);

					if (propertyChainMember == null)
						throw new Exception("No target for " + pi.Name);
				}
				Property = propertyChainMember.GetType().GetProperty(path.Last());
				Target = propertyChainMember;
			}
		}
		catch
		{
		}
	}

	public static void Commit(FrameworkElement control, DependencyProperty property, object newValue, PropertyUpdateMode fallback = PropertyUpdateMode.SetValue)
	{
		var useFallback = 0 != (fallback & PropertyUpdateMode.UseFallback);
		// Without a binding, GetBindingExpression yields null, so the resolver fails and only the
		// SetValue flag decides whether anything is written.
		DependencyPropertyHelper resolver = new DependencyPropertyHelper(control.GetBindingExpression(property), useFallback ? control.DataContext : null);
		if (!resolver.TryWriteBack(newValue))
			if (0 != (fallback & PropertyUpdateMode.SetValue))
				control.SetValue(property, newValue);
	}

	public bool SUCCESS
	{
		get { return Property != null && Target != null; }
	}

	/// <summary>
	/// Tries to update a property of the control. If failed, the property may still be set later using its ordinary method (which is not done by default).
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	public bool TryWriteBack(object value)
	{
		if (!SUCCESS)
			return false;
		// When the target is an element and the property is a dependency property, the write goes
		// through Commit again, so a binding on that property is followed further before SetValue
		// is used.
		if (Target is FrameworkElement fe)
		{
			foreach (PropertyDescriptor descr in TypeDescriptor.GetProperties(fe, new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.All) }))
				if (descr.Name == Property.Name)
				{
					var dpd = DependencyPropertyDescriptor.FromProperty(descr);
					if (dpd != null)
					{
						Commit(fe, dpd.DependencyProperty, value);
						return true;
					}
				}
		}

		// Conversion runs only when the value's own type carries a TypeConverterAttribute and the
		// value is not already assignable to the property; errors from the converter or from
		// SetValue are not caught here.
		var attr = value?.GetType()?.GetCustomAttributes(typeof(TypeConverterAttribute), false)?.FirstOrDefault() as TypeConverterAttribute;
		if(attr != null && !Property.PropertyType.IsInstanceOfType(value))
		{
			var converter = Activator.CreateInstance(Type.GetType(attr.ConverterTypeName)) as TypeConverter;
			if (converter == null) throw new Exception("Failed to create a type converter for " + attr.ConverterTypeName);
			value = converter.ConvertTo(value, Property.PropertyType);
		}

		Property.SetValue(Target, value);
		return true;
	}
}
