/*
 * Extension helpers for WPF that search and walk up the visual or logical tree, convert
 * System.Drawing colors to WPF colors and brushes, and measure the squared distance between
 * points.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using VelmeNex.WPF;

namespace VelmeNex.WPF
{
	public static class WPFTools
	{
		/// <summary>
		/// Checks obj itself before its ancestors, so a match on the starting object is returned;
		/// returns null if nothing matches up to the root.
		/// </summary>
		public static _Ty FindVisualParent<_Ty>(this DependencyObject obj) where _Ty : class
		{
			while (obj != null)
			{
				_Ty ret = obj as _Ty;
				if (ret != null)
					return ret;

				obj = VisualTreeHelper.GetParent(obj);
			}

			return default(_Ty);
		}

		public static _Ty FindLogicalParent<_Ty>(DependencyObject obj) where _Ty : class
		{
			while (obj != null)
			{

				_Ty ret = obj as _Ty;
				if (ret != null)
					return ret;

				obj = LogicalTreeHelper.GetParent(obj);
			}

			return default(_Ty);
		}

		/// <summary>
		/// Lazily yields obj first and then each visual ancestor until GetParent returns null.
		/// </summary>
		public static IEnumerable<DependencyObject> WalkVisualStack(this DependencyObject obj)
		{
			while (obj != null)
			{
				yield return obj;
				obj = VisualTreeHelper.GetParent(obj);
			}
		}

		public static IEnumerable<DependencyObject> WalkLogicalStack(DependencyObject obj)
		{
			while (obj != null)
			{
				yield return obj;
				obj = LogicalTreeHelper.GetParent(obj);
			}
		}

		public static System.Windows.Media.Color ToWPFColor(this System.Drawing.Color color)
		{
			return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		public static SolidColorBrush ToWPFBrush(this System.Drawing.Color color)
		{
			return new SolidColorBrush(ToWPFColor(color));
		}

		/// <summary>
		/// Squared Euclidean distance; for example, (0,0) and (3,4) give 9 + 16 = 25, and it orders
		/// pairs the same as the true distance without taking a square root.
		/// </summary>
		public static double DistanceSquare(this Point left, Point right)
		{
			return (left.X - right.X) * (left.X - right.X) + (left.Y - right.Y) * (left.Y - right.Y);
		}
	}
}
