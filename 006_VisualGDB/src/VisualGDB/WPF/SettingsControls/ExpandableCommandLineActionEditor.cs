using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.SettingsControls
{
	/// <summary>
	/// Takes <see cref="ExpandedCommandLineActionEditor"/> and wraps around it a collapsible form that shows reasonable defaults in minimized form.
	/// </summary>
	public partial class ExpandableCommandLineActionEditor : UserControl
	{
		/// <summary>
		/// Customization interface for <see cref="ExpandableCommandLineActionEditor"/>.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			/// <summary>
			/// Back reference used to read Mode and to push values into the editor's Action
			/// property.
			/// </summary>
			private ExpandableCommandLineActionEditor _Editor;

			/// <summary>
			/// Creates a new instance of the controller.
			/// </summary>
			/// <param name="expandableCommandLineActionEditor">Editor that this controller is attached to.</param>
			public ControllerImpl(ExpandableCommandLineActionEditor expandableCommandLineActionEditor) { this._Editor = expandableCommandLineActionEditor; }

			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// Raises PropertyChanged event for the specified XAML binding property name.
			/// </summary>
			/// <param name="name"></param>
			public void OnPropertyChanged(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

			/// <summary>
			/// The summary of this step (command line).
			/// </summary>
			public string Summary => Action?.ToString() ?? "(undefined)";

			/// <summary>
			/// Called when the bound Action changes from outside; in Normal mode the action is
			/// always treated as enabled, in CheckBox mode a null action unchecks the box.
			/// </summary>
			internal void UpdateAction(CommandLineAction commandLineAction)
			{
				Action = commandLineAction;
				// Setting Action first propagates it back, but the editor's update guard
				// suppresses that write while this runs.
				if (_Editor.Mode == TitleMode.Normal)
					IsChecked = true;
				else
					IsChecked = commandLineAction != null;
			}

			/// <summary>
			/// Shall the check box always be visible?
			/// </summary>
			public Visibility CheckBoxVisibility => _Editor.Mode == TitleMode.CheckBox ? Visibility.Visible : Visibility.Collapsed;

			/// <summary>
			/// Shall the check box be hidden and the label shown instead?
			/// </summary>
			public Visibility LabelVisibility => _Editor.Mode == TitleMode.Normal ? Visibility.Visible : Visibility.Collapsed;

			private bool _IsChecked;

			/// <summary>
			/// Is the action enabled via the check box?
			/// </summary>
			public bool IsChecked
			{
				get { return _IsChecked; }
				set
				{
					_IsChecked = value;
					OnPropertyChanged(nameof(IsChecked));
					PropagateValue();
				}
			}

			/// <summary>
			/// In Normal mode the action is always written out; in CheckBox mode an unchecked box
			/// writes null, so the user's action stays in the controller but the bound value is
			/// cleared.
			/// </summary>
			private void PropagateValue() { _Editor.PropagateValue(_Editor.Mode == TitleMode.Normal || IsChecked ? Action : null); }

			private CommandLineAction _Action;

			/// <summary>
			/// The command line action being edited.
			/// </summary>
			public CommandLineAction Action
			{
				get { return _Action; }
				set
				{
					_Action = value;
					OnPropertyChanged(nameof(Action));
					OnPropertyChanged(nameof(Summary));
					// Every edit of Action or IsChecked rewrites the editor's Action, keeping the
					// binding in sync with the checkbox state.
					PropagateValue();
				}
			}

			private bool _IsExpanded;

			/// <summary>
			/// Are we in the expanded (manual) mode right now?
			/// </summary>
			public bool IsExpanded
			{
				get { return _IsExpanded; }
				set
				{
					_IsExpanded = value;
					OnPropertyChanged(nameof(IsExpanded));
					OnPropertyChanged(nameof(ExpandedModeVisibility));
				}
			}

			/// <summary>
			/// Visibility of the expanded editor, depending on whether it is expanded.
			/// </summary>
			public Visibility ExpandedModeVisibility => IsExpanded ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Source for our XAML footer.
		/// </summary>
		public static readonly DependencyProperty FooterProperty = DependencyProperty.Register
			(nameof(Footer), typeof(UIElement), typeof(ExpandableCommandLineActionEditor));

		public UIElement Footer { get { return (UIElement) GetValue(FooterProperty); } set { SetValue(FooterProperty, value); } }

		/// <summary>
		/// The margin to apply around the step summary.
		/// </summary>
		public static readonly DependencyProperty SummaryBoxMarginProperty = DependencyProperty.Register
			(nameof(SummaryBoxMargin), typeof(Thickness), typeof(ExpandableCommandLineActionEditor), new PropertyMetadata(new Thickness(0, 0, 2, 0)));

		public Thickness SummaryBoxMargin { get { return (Thickness) GetValue(SummaryBoxMarginProperty); } set { SetValue(SummaryBoxMarginProperty, value); } }

		/// <summary>
		/// Extra vertical margin to apply for our title.
		/// </summary>
		public static readonly DependencyProperty TitleMarginProperty = DependencyProperty.Register
			(nameof(TitleMargin), typeof(Thickness), typeof(ExpandableCommandLineActionEditor), new PropertyMetadata(new Thickness(0)));

		public Thickness TitleMargin { get { return (Thickness) GetValue(TitleMarginProperty); } set { SetValue(TitleMarginProperty, value); } }

		public static readonly DependencyProperty TitleColumnGroupProperty = DependencyProperty.Register
			(nameof(TitleColumnGroup), typeof(string), typeof(ExpandableCommandLineActionEditor));

		public string TitleColumnGroup { get { return (string) GetValue(TitleColumnGroupProperty); } set { SetValue(TitleColumnGroupProperty, value); } }

		/// <summary>
		/// Hides an inherited member of the same name, hence the new modifier.
		/// </summary>
		public new static readonly DependencyProperty ActionProperty = DependencyProperty.Register
			(nameof(Action), typeof(CommandLineAction), typeof(ExpandableCommandLineActionEditor));

		public CommandLineAction Action { get { return (CommandLineAction) GetValue(ActionProperty); } set { SetValue(ActionProperty, value); } }

		private TitleMode _Mode;

		/// <summary>
		/// Changes the appearance of the title.
		/// </summary>
		public TitleMode Mode
		{
			get { return _Mode; }
			set
			{
				_Mode = value;
				// Switching to Normal forces IsChecked on, which also re-propagates the current
				// action so a previously unchecked null is replaced.
				if (value == TitleMode.Normal && Controller != null)
					Controller.IsChecked = true;
				// Controller is null while InitializeComponent runs, so Mode set from XAML before
				// construction finishes only stores the value.
				Controller?.OnPropertyChanged(nameof(Controller.CheckBoxVisibility));
				Controller?.OnPropertyChanged(nameof(Controller.LabelVisibility));
			}
		}

		/// <summary>
		/// The title to show in normal mode.
		/// </summary>
		public new static readonly DependencyProperty TitleProperty = DependencyProperty.Register
			(nameof(Title), typeof(string), typeof(ExpandableCommandLineActionEditor));

		public string Title { get { return (string) GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }

		public static readonly DependencyProperty AllowChangingTargetProperty = DependencyProperty.Register
			(nameof(AllowChangingTarget), typeof(bool), typeof(ExpandableCommandLineActionEditor), new PropertyMetadata(false));

		/// <summary>
		/// Allows showing controls that let the user choose the execution target.
		/// </summary>
		public bool AllowChangingTarget { get { return (bool) GetValue(AllowChangingTargetProperty); } set { SetValue(AllowChangingTargetProperty, value); } }

		public bool AllowBackgroundMode { get { return editor.AllowBackgroundMode; } set { editor.AllowBackgroundMode = value; } }

		/// <summary>
		/// Allows running the action when testing it.
		/// </summary>
		public bool AllowTesting { get { return editor.AllowTesting; } set { editor.AllowTesting = value; } }

		/// <summary>
		/// The kind of formatting to apply to a title of this editor.
		/// </summary>
		public enum TitleMode
		{
			/// <summary>
			/// Shows the title as the label on the layout.
			/// </summary>
			Normal = 0,

			/// <summary>
			/// The title is rendered inside a check box.
			/// </summary>
			CheckBox = 1
		}

		public ControllerImpl Controller { get; }

		public ExpandableCommandLineActionEditor()
		{
			InitializeComponent();
			// Created after InitializeComponent, so property setters invoked from XAML see a null
			// Controller and must tolerate it.
			Controller = new ControllerImpl(this);
		}

		/// <summary>
		/// Shall the manual mode be activated by default?
		/// </summary>
		public bool DefaultExpanded
		{
			// Reports false while Controller is null.
			get { return Controller?.IsExpanded == true; }
			set
			{
				// Only ever expands; setting false never collapses an editor already expanded.
				if (value && Controller != null)
					Controller.IsExpanded = value;
			}
		}

		/// <summary>
		/// Reentrancy guard shared by both directions: an external Action change updates the
		/// controller, whose setters call PropagateValue, which returns early instead of writing
		/// Action back.
		/// </summary>
		private bool _UpdateInProgress;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Changes made by PropagateValue itself are skipped here, so the controller is not
			// reset to the value it just produced.
			if (e.Property == ActionProperty && !_UpdateInProgress)
				try
				{
					_UpdateInProgress = true;
					Controller?.UpdateAction(e.NewValue as CommandLineAction);
				}
				finally
				{
					// Cleared in finally so an exception in UpdateAction does not leave the
					// control ignoring all later changes.
					_UpdateInProgress = false;
				}
		}

		/// <summary>
		/// Writes the specified action into the <code>Action</code> property of this control.
		/// </summary>
		/// <param name="action"></param>
		public void PropagateValue(CommandLineAction action)
		{
			if (_UpdateInProgress)
				return;
			try
			{
				_UpdateInProgress = true;
				// The helper gets first chance to write through the binding expression; Action is
				// set directly only when it returns false.
				if (!new BindingTarget(GetBindingExpression(ActionProperty), null).TrySetValue(action))
					Action = action;
			}
			finally
			{
				_UpdateInProgress = false;
			}
		}
	}
}
