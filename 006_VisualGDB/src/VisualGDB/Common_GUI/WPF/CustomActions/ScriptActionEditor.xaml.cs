/*
 * Edits a script custom action made of script contents, an optional explicit path and a remote
 * host. It keeps the editor's Action dependency property in step with a nested controller. Changes
 * to Action are unpacked into the controller, and controller changes, including the explicit
 * path's text, rebuild an action that is written back. Both directions go through the shared _Sync
 * guard. When the host selector reports new settings, a file-system accessor for the current host
 * is registered in the control's resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for ScriptActionEditor.xaml
	/// </summary>
	public partial class ScriptActionEditor : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private string _Script;
			private ZalmeZa.Commands.RemoteHostSettings _RemoteHost;

			public string Script
			{
				get => _Script;
				set
				{
					_Script = value;
					OnPropertyChanged(nameof(Script));
				}
			}

			public ZalmeZa.Commands.RemoteHostSettings RemoteHost
			{
				get => _RemoteHost;
				set
				{
					_RemoteHost = value;
					OnPropertyChanged(nameof(RemoteHost));
				}
			}

			/// <summary>
			/// GatedTextValue holds the explicit path. The controller reads and writes it through
			/// EffectiveValue.
			/// </summary>
			public GatedTextValue ExplicitPath { get; } = new GatedTextValue(null);

			/// <summary>
			/// Forwards the path's own change events as "ExplicitPath.Text", so that path edits
			/// also reach Controller_PropertyChanged and rebuild Action.
			/// </summary>
			public ControllerImpl() => ExplicitPath.PropertyChanged += (s, e) => OnPropertyChanged(nameof(ExplicitPath) + "." + nameof(ExplicitPath.Text));

			public VisualGDBProjectHelpers.ScriptAction Action
			{
				get => new VisualGDBProjectHelpers.ScriptAction() { RemoteHost = RemoteHost, ExplicitPath = ExplicitPath.EffectiveValue, ScriptFileContents = Script };
				set
				{
					// A null action is replaced by a default ScriptAction, so all three fields
					// take that object's defaults rather than staying at their old values.
					if (value == null)
						value = new VisualGDBProjectHelpers.ScriptAction();

					Script = value.ScriptFileContents;
					ExplicitPath.EffectiveValue = value.ExplicitPath;
					RemoteHost = value.RemoteHost;
				}
			}
		}

		public ControllerImpl Controller { get; }
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.ScriptAction), typeof(ScriptActionEditor), new PropertyMetadata(null));
		public VisualGDBProjectHelpers.ScriptAction Action
		{
			get { return (VisualGDBProjectHelpers.ScriptAction)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ActionProperty)
			{
				// While this scope holds _Sync, the PropertyChanged events raised during unpacking
				// do not echo back into ActionProperty.
				using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
					if (scope.Entered)
						Controller.Action = e.NewValue as VisualGDBProjectHelpers.ScriptAction;
			}
		}

		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
				if (scope.Entered)
					BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
		}

		/// <summary>
		/// Field initializers run before the constructor body, so _Sync exists before any
		/// controller event can fire, even though it is declared below the handlers that use it.
		/// </summary>
		private ReentrancyGuard _Sync = new ReentrancyGuard();

		public ScriptActionEditor()
		{
			this.Controller = new ControllerImpl();
			this.Controller.PropertyChanged += Controller_PropertyChanged;

			InitializeComponent();
		}

		private void RemoteHostSelector_SettingsChanged(object sender, EventArgs e)
		{
			// Registers the accessor for Controller.RemoteHost in this control's Resources.
			// Passing null as the last argument is left exactly as written.
			RemoteFSAccessor.RegisterFSAccessor(this.Resources, Controller.RemoteHost, null);
		}
	}
}
