using System;
using System.Collections;
using System.Windows;
using System.Windows.Data;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Tells whether a value equals what a bound property holds now, so a control writes a value
	/// back to its binding only when it changed (settings objects rebuilt on every read would
	/// otherwise update the binding source on every keystroke).
	/// </summary>
	public class BindingValueComparer
	{
		readonly BindingExpression _Expression;
		readonly IEqualityComparer _Comparer;

		/// <summary>
		/// With no comparer, values are compared by value (see BindingValueComparison.ByValue).
		/// </summary>
		public BindingValueComparer(BindingExpression expression, IEqualityComparer comparer)
		{
			_Expression = expression;
			_Comparer = comparer;
		}

		/// <summary>
		/// True when the bound property already holds a value equal to the given one. Without a
		/// binding nothing is held, so only null counts as equal.
		/// </summary>
		public bool ValueEquals(object value)
		{
			object current = null;
			if (_Expression?.Target != null && _Expression.TargetProperty != null)
				current = _Expression.Target.GetValue(_Expression.TargetProperty);
			if (_Comparer != null)
				return _Comparer.Equals(current, value);
			return AreEqual(current, value, BindingValueComparison.ByValue);
		}

		/// <summary>
		/// Sets the property (keeping its binding) only when the value differs from what it holds.
		/// </summary>
		public static void SetValueIfChanged(DependencyObject target, DependencyProperty property, object value, BindingValueComparison comparison)
		{
			if (!AreEqual(target.GetValue(property), value, comparison))
				target.SetCurrentValue(property, value);
		}

		static bool AreEqual(object left, object right, BindingValueComparison comparison)
		{
			if (ReferenceEquals(left, right))
				return true;
			if (comparison == BindingValueComparison.ByReference || left == null || right == null)
				return false;
			if (left.Equals(right))
				return true;
			if (left.GetType() != right.GetType() || left.GetType().IsPrimitive || left is string)
				return false;

			try
			{
				return XmlTools.SaveObjectToString(left) == XmlTools.SaveObjectToString(right);
			}
			catch (InvalidOperationException)
			{
				// Not serializable: only Equals can tell.
				return false;
			}
		}
	}
}
