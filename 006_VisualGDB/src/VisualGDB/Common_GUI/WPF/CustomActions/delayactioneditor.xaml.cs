/*
 * Edits a DelayAction through a small controller holding a wait time and a hint. A new value of
 * the Action dependency property is copied into the controller. Any controller change rebuilds the
 * action and writes it back to the property. One shared guard keeps the two directions from
 * triggering each other.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for DelayActionEditor.xaml
	/// </summary>
	public partial class DelayActionEditor : UserControl
	{
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register("Action", typeof(DelayAction), typeof(DelayActionEditor));

		public DelayActionEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;

			InitializeComponent();
		}

		public DelayAction Action
		{
			get { return (DelayAction)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == ActionProperty)
			{
				// Setting Controller.Action raises WaitTime and Hint notifications while the guard
				// is held, so Controller_PropertyChanged sees Entered false and does not write
				// back the action being loaded.
				using (var scope = _Sync.Enter())
				{
					if (!scope.Entered)
						return;

					Controller.Action = e.NewValue as DelayAction;
				}
			}
		}
		readonly ReentrancyGuard _Sync = new ReentrancyGuard();

		void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			using (var scope = _Sync.Enter())
			{
				if (!scope.Entered)
					return;

				// Controller.Action builds a new DelayAction on each read, so the property
				// receives a fresh object after every edit of either field.
				BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
			}
		}
		public ControllerImpl Controller { get; }

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private int _WaitTime;

			public int WaitTime
			{
				get { return _WaitTime; }
				set { _WaitTime = value; OnPropertyChanged(nameof(WaitTime)); }
			}

			private string _Hint;

			public string Hint
			{
				get { return _Hint; }
				set { _Hint = value; OnPropertyChanged(nameof(Hint)); }
			}

			public DelayAction Action
			{
				get
				{
					return new DelayAction { DelayTimeInMilliseconds = WaitTime, Label = Hint };
				}
				set
				{
					// A null action loads the defaults of a new DelayAction rather than leaving
					// the previous values in place.
					if (value == null)
						value = new DelayAction();
					WaitTime = value.DelayTimeInMilliseconds;
					Hint = value.Label;
				}
			}
		}
	}
}
