using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VisualGDB.WPF.Controls
{
	/// <summary>
	/// A horizontal bar showing how much of something (a memory, a stack) is used: each element
	/// covers a part of it, from Start to End as fractions of the whole. Elements that carry a hint
	/// (HighlightableElement) react to the mouse: the control reports the ones under the pointer
	/// when they change, and the ones clicked or double-clicked.
	/// </summary>
	public class UtilizationBarControl : FrameworkElement
	{
		public enum SpecialElementType
		{
			None,
			/// <summary>Space that is used now and was free in the reference build.</summary>
			RedDelta,
			/// <summary>Space that was used in the reference build and is free now.</summary>
			GreenDelta,
		}

		/// <summary>
		/// A used part of the bar, Start to End as fractions of the whole (0 to 1).
		/// </summary>
		public class Element
		{
			public double Start;
			public double End;
			public SpecialElementType Type;
		}

		/// <summary>
		/// A part of the bar that the user can point at; Hint describes it.
		/// </summary>
		public class HighlightableElement : Element
		{
			public string Hint;
			/// <summary>Set while the element is under the pointer (it is drawn outlined).</summary>
			public bool IsHighlighted;
		}

		public class HighlightableElementEventArgs : EventArgs
		{
			/// <summary>The elements concerned; null when there are none.</summary>
			public HighlightableElement[] Elements;

			public HighlightableElementEventArgs(HighlightableElement[] elements)
			{
				Elements = elements;
			}
		}

		public static readonly DependencyProperty ElementsProperty = DependencyProperty.Register(nameof(Elements), typeof(Element[]), typeof(UtilizationBarControl),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((UtilizationBarControl)d).OnElementsChanged()));

		public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(UtilizationBarControl),
			new FrameworkPropertyMetadata(Brushes.Gainsboro, FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(UtilizationBarControl),
			new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

		HighlightableElement[] _Highlighted;

		public UtilizationBarControl()
		{
			MinHeight = 12;
			Focusable = false;
		}

		public Element[] Elements
		{
			get => (Element[])GetValue(ElementsProperty);
			set => SetValue(ElementsProperty, value);
		}

		/// <summary>The free part of the bar.</summary>
		public Brush Background
		{
			get => (Brush)GetValue(BackgroundProperty);
			set => SetValue(BackgroundProperty, value);
		}

		/// <summary>The used parts of the bar.</summary>
		public Brush Foreground
		{
			get => (Brush)GetValue(ForegroundProperty);
			set => SetValue(ForegroundProperty, value);
		}

		/// <summary>The highlightable elements under the pointer changed (null: none).</summary>
		public event EventHandler<HighlightableElementEventArgs> HighlightedBlockChanged;
		public event EventHandler<HighlightableElementEventArgs> HighlightedBlockClicked;
		public event EventHandler<HighlightableElementEventArgs> HighlightedBlockDoubleClicked;

		void OnElementsChanged()
		{
			SetHighlighted(null);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			double width = double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width;
			double height = double.IsInfinity(availableSize.Height) ? MinHeight : Math.Min(availableSize.Height, Math.Max(MinHeight, 16));
			return new Size(width, height);
		}

		static double Clamp(double value) => Math.Max(0, Math.Min(1, value));

		Rect GetElementRect(Element element)
		{
			double start = Clamp(Math.Min(element.Start, element.End));
			double end = Clamp(Math.Max(element.Start, element.End));
			return new Rect(start * ActualWidth, 0, Math.Max(1, (end - start) * ActualWidth), ActualHeight);
		}

		Brush GetFill(Element element)
		{
			switch (element.Type)
			{
				case SpecialElementType.RedDelta: return Brushes.IndianRed;
				case SpecialElementType.GreenDelta: return Brushes.MediumSeaGreen;
				default: return Foreground;
			}
		}

		protected override void OnRender(DrawingContext dc)
		{
			var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
			dc.DrawRectangle(Background, null, bounds);

			var elements = Elements;
			if (elements != null)
			{
				var outline = new Pen(Brushes.Black, 1);
				foreach (var element in elements)
				{
					if (element == null)
						continue;
					var rect = GetElementRect(element);
					// Neighbouring highlightable elements get a thin separator so that they stay apart.
					dc.DrawRectangle(GetFill(element), element is HighlightableElement ? new Pen(Background, 0.5) : null, rect);
				}

				foreach (var element in elements.OfType<HighlightableElement>().Where(e => e.IsHighlighted))
				{
					var rect = GetElementRect(element);
					rect.Inflate(-0.5, -0.5);
					dc.DrawRectangle(null, outline, rect);
				}
			}

			dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), new Rect(0.5, 0.5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1)));
		}

		/// <summary>
		/// The highlightable elements under a point of the control, or null.
		/// </summary>
		HighlightableElement[] HitTestElements(Point point)
		{
			var elements = Elements;
			if (elements == null || ActualWidth <= 0)
				return null;

			var result = new List<HighlightableElement>();
			foreach (var element in elements.OfType<HighlightableElement>())
			{
				var rect = GetElementRect(element);
				if (point.X >= rect.Left && point.X <= rect.Right)
					result.Add(element);
			}
			return result.Count == 0 ? null : result.ToArray();
		}

		static bool SameElements(HighlightableElement[] a, HighlightableElement[] b)
		{
			if (a == null || b == null)
				return a == b;
			return a.SequenceEqual(b);
		}

		void SetHighlighted(HighlightableElement[] elements)
		{
			if (SameElements(elements, _Highlighted))
				return;

			foreach (var old in _Highlighted ?? new HighlightableElement[0])
				old.IsHighlighted = false;
			_Highlighted = elements;
			foreach (var element in _Highlighted ?? new HighlightableElement[0])
				element.IsHighlighted = true;

			ToolTip = elements == null ? null : string.Join(Environment.NewLine, elements.Select(e => e.Hint).Where(h => h != null));
			InvalidateVisual();
			HighlightedBlockChanged?.Invoke(this, new HighlightableElementEventArgs(elements));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			SetHighlighted(HitTestElements(e.GetPosition(this)));
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			SetHighlighted(null);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			var elements = HitTestElements(e.GetPosition(this));
			if (elements == null)
				return;

			if (e.ClickCount == 2)
				HighlightedBlockDoubleClicked?.Invoke(this, new HighlightableElementEventArgs(elements));
			else
				HighlightedBlockClicked?.Invoke(this, new HighlightableElementEventArgs(elements));
			e.Handled = true;
		}
	}
}
