/*
 * A WPF ScrollBar, styled from the MainWindowScrollBar resource, that serves the terminal and
 * editor controls as an IScrollableViewport. They set Limits and read or write the position
 * through it. Every value change is forwarded through the interface's ValueChanged event, and
 * position reads from other threads are marshalled to the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using VisualTTY;


namespace SmarTTY.GUI.Backend
{
	class WPFScrollBar : ScrollBar, IScrollableViewport
	{
		public WPFScrollBar()
		{
			SetResourceReference(StyleProperty, "MainWindowScrollBar");
		}


		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			try
			{
				// Integer division: one wheel notch (Delta 120) moves the value by 3, and wheel-up
				// lowers it. Deltas smaller than 40 in size move nothing.
				Value -= e.Delta / 40;
				e.Handled = true;
			}
			catch
			{
			}
			base.OnMouseWheel(e);
		}


		public bool Visible
		{
			get { return Visibility == Visibility.Visible; }
			set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}


		#region IScrollableViewport Members

		int IScrollableViewport.DimensionMax => (int)Maximum;

		int IScrollableViewport.DimensionPosition
		{
			get
			{
				// Value belongs to the UI thread, so other threads read it through
				// Dispatcher.Invoke.
				if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
				{
					return (int)Dispatcher.Invoke(new Func<double>(() => { return Value; }));
				}
				else
				{
					return (int)Value;
				}
			}
			set
			{
				Value = value;
			}
		}

		int IScrollableViewport.DimensionMin => 0;

		int IScrollableViewport.DimensionTotalMax => 0;

		public Limits Limits
		{
			get
			{
				return new Limits
				{
					Max = (int)Maximum,
					Page = (int)ViewportSize,
					Min = (int)Minimum,
				};
			}
			set
			{
				Maximum = value.Max;
				Minimum = value.Min;
				// Page is capped at PageMaximumValue, then used as both ViewportSize and
				// LargeChange, so a track click scrolls one page.
				if (value.Page > value.PageMaximumValue)
					value.Page = value.PageMaximumValue;
				LargeChange = ViewportSize = value.Page;
			}
		}

		private event EventHandler _ValueChanged;

		event EventHandler IScrollableViewport.ValueChanged
		{
			add { _ValueChanged += value; }
			remove { _ValueChanged -= value; }
		}

		#endregion


		protected override void OnValueChanged(double oldValue, double newValue)
		{
			base.OnValueChanged(oldValue, newValue);
			_ValueChanged?.Invoke(this, EventArgs.Empty);
		}


		#region IScrollableViewport Members


		public void Dispose()
		{
		}

		#endregion

		#region IScrollableViewport Members


		public void Register(TextBrowserControl readonlyTextBrowser, System.Windows.Forms.DockStyle right)
		{
		}

		#endregion

	}
}
