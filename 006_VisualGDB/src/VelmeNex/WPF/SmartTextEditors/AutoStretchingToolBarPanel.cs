/*
 * Measures a toolbar panel so that its first child implementing IAutoStretchingToolBarControl
 * stretches into spare horizontal space. It measures once with that child at DefaultWidth, widens
 * the child by the leftover width minus two, then measures again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VelmeNex.WPF.SmartTextEditors
{
    public class AutoStretchingToolBarPanel : ToolBarPanel
    {
		protected override Size MeasureOverride(Size constraint)
		{
			UIElementCollection _children;
			// Environment.Version is the runtime version. Below 4, the children are read through a
			// non-public property by reflection.
			if (Environment.Version.Major >= 4)
				_children = InternalChildren;
			else
				_children = (UIElementCollection)typeof(ToolBarPanel).GetProperty("UIElementCollection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this, new object[0]);
			var sfTextSizer = _children.OfType<IAutoStretchingToolBarControl>().FirstOrDefault();
			if (sfTextSizer == null)
				return base.MeasureOverride(constraint);

			// Resetting to the default first keeps an earlier stretch from inflating this
			// measurement.
			sfTextSizer.Width = Math.Max(sfTextSizer.DefaultWidth, 0);

			var result = base.MeasureOverride(constraint);
			// Example: a constraint of 500 with a measured 380 at default 100 leaves 120, so the
			// width becomes 100+120-2 = 218. The int cast truncates, and a slack of 2 or less
			// keeps the default.
			var wEx = constraint.Width - result.Width;
			if (wEx > 2)
			{
				sfTextSizer.Width = Math.Max((int)(sfTextSizer.DefaultWidth + wEx - 2), 0);
			}
			result = base.MeasureOverride(constraint);
			return result;
		}
    }
}
