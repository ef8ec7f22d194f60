/*
 * Edits a toolchain definition through three dependency properties: an ID read-only flag, the
 * toolchain being edited and a remote host. A nested controller object holds Visibility values
 * that markup can bind to. Whenever the toolchain or the host property changes, OnPropertyChanged
 * recomputes the matching visibility, so Cygwin-specific and remote-specific sections appear only
 * when they apply. ExtraPathDirs forwards directly to the edited toolchain's additional path list.
 */
using System.Windows;
using System.Windows.Controls;

using VelmeNex.WPF.Basics;
using VisualGDB.Wizard.Toolchains;

namespace VisualGDB.Common_GUI.WPF.Toolchains
{
	public partial class CustomToolchainEditControl : UserControl
	{
		public static readonly DependencyProperty ToolchainIDIsReadOnlyProperty = DependencyProperty.Register("ToolchainIDIsReadOnly", typeof(bool), typeof(CustomToolchainEditControl), new PropertyMetadata(false));
		public static readonly DependencyProperty MutableToolchainProperty = DependencyProperty.Register("MutableToolchain", typeof(VisualGDB.Wizard.Toolchains.ToolchainDefinition), typeof(CustomToolchainEditControl), new PropertyMetadata(null));
		public static readonly DependencyProperty RemoteHostProperty = DependencyProperty.Register("RemoteHost", typeof(ZalmeZa.Commands.RemoteHostSettings), typeof(CustomToolchainEditControl), new PropertyMetadata(null));

		/// <summary>
		/// Raises a change notification on every set, so bound elements update. Both values start
		/// Collapsed, so the related sections stay hidden until a toolchain or a host is assigned.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public Visibility RemoteRelatedVisibility
			{
				get { return _RemoteRelatedVisibility; }
				set { _RemoteRelatedVisibility = value; OnPropertyChanged("RemoteRelatedVisibility"); }
			}
			Visibility _RemoteRelatedVisibility = Visibility.Collapsed;

			public Visibility CygwinRelatedVisibility
			{
				get { return _CygwinRelatedVisibility; }
				set { _CygwinRelatedVisibility = value; OnPropertyChanged("CygwinRelatedVisibility"); }
			}
			Visibility _CygwinRelatedVisibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Created once with the control and never replaced, so bindings to its properties remain
		/// valid for the control's lifetime.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public CustomToolchainEditControl()
		{
			InitializeComponent();
		}

		public bool ToolchainIDIsReadOnly { get { return (bool)GetValue(ToolchainIDIsReadOnlyProperty); } set { SetValue(ToolchainIDIsReadOnlyProperty, value); } }
		public ToolchainDefinition MutableToolchain	{ get { return (ToolchainDefinition)GetValue(MutableToolchainProperty); } set { SetValue(MutableToolchainProperty, value); } }
		public ZalmeZa.Commands.RemoteHostSettings RemoteHost { get { return (ZalmeZa.Commands.RemoteHostSettings)GetValue(RemoteHostProperty); } set { SetValue(RemoteHostProperty, value); } }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// A null toolchain counts as not Cygwin and collapses the Cygwin section. The remote
			// section is shown only when RemoteHostSettings.IsValid accepts the current host.
			if (e.Property == MutableToolchainProperty)
				Controller.CygwinRelatedVisibility = MutableToolchain?.IsCygwin ?? false ? Visibility.Visible : Visibility.Collapsed;
			else if (e.Property == RemoteHostProperty)
				Controller.RemoteRelatedVisibility = ZalmeZa.Commands.RemoteHostSettings.IsValid(RemoteHost) ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Returns null when no toolchain is set, and an assignment made then is discarded. This is
		/// a plain property with no change notification, so bindings will not see a later toolchain
		/// swap.
		/// </summary>
		public string[] ExtraPathDirs { get { return MutableToolchain?.AdditionalPathDirectories; } set { if (MutableToolchain != null) MutableToolchain.AdditionalPathDirectories = value; } }
	}
}
