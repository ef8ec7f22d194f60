/*
 * Walks up from obj, obj included, through the visual or the logical tree and returns the first
 * element of the requested type, or null once the root is passed without a match.
 */
using System.Windows;
using System.Windows.Media;

namespace VelmeNex.WPF
{
	public static class WPFTools
	{
		public static _Ty FindVisualParent<_Ty>(DependencyObject obj) where _Ty : DependencyObject
		{
			while (obj != null)
			{
				_Ty t = obj as _Ty;
				if (t != null)
					return t;
				obj = VisualTreeHelper.GetParent(obj);
			}
			return null;
		}
		public static _Ty FindLogicalParent<_Ty>(DependencyObject obj) where _Ty : DependencyObject
		{
			while (obj != null)
			{
				_Ty t = obj as _Ty;
				if (t != null)
					return t;
				obj = System.Windows.LogicalTreeHelper.GetParent(obj);
			}
			return null;
		}
	}
}
