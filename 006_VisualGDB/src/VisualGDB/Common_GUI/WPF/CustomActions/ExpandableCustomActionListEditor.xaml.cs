/*
 * Exposes a title, an expanded flag, an Android-actions flag, a base directory and a custom action
 * list as WPF dependency properties for the control's XAML to bind to. The only logic derives the
 * read-out Text from ActionList whenever that property changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for ExpandableCustomActionListEditor.xaml
	/// </summary>
	public partial class ExpandableCustomActionListEditor : UserControl
	{
		public ExpandableCustomActionListEditor()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Each Register call names the CLR wrapper below and gives its default through
		/// PropertyMetadata, so an unset Title, ActionList or BaseDirectory reads as null and both
		/// flags read as false.
		/// </summary>
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ExpandableCustomActionListEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ExpandableCustomActionListEditor), new PropertyMetadata(false));
		public static readonly DependencyProperty ShowAndroidActionsProperty = DependencyProperty.Register("ShowAndroidActions", typeof(bool), typeof(ExpandableCustomActionListEditor), new PropertyMetadata(false));
		public static readonly DependencyProperty ActionListProperty = DependencyProperty.Register("ActionList", typeof(VisualGDBProjectHelpers.CustomActionList), typeof(ExpandableCustomActionListEditor), new PropertyMetadata(null));
		public static readonly DependencyProperty BaseDirectoryProperty = DependencyProperty.Register("BaseDirectory", typeof(string), typeof(ExpandableCustomActionListEditor), new PropertyMetadata(null));
		/// <summary>
		/// The "(empty)" default is the same string OnPropertyChanged falls back to, so Text reads
		/// the same before any list is assigned as after a null list is assigned.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ExpandableCustomActionListEditor), new PropertyMetadata("(empty)"));

		public string Title
		{
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		public bool IsExpanded
		{
			get { return (bool)GetValue(IsExpandedProperty); }
			set { SetValue(IsExpandedProperty, value); }
		}

		public bool ShowAndroidActions
		{
			get { return (bool)GetValue(ShowAndroidActionsProperty); }
			set { SetValue(ShowAndroidActionsProperty, value); }
		}

		public VisualGDBProjectHelpers.CustomActionList ActionList
		{
			get { return (VisualGDBProjectHelpers.CustomActionList)GetValue(ActionListProperty); }
			set { SetValue(ActionListProperty, value); }
		}

		public string BaseDirectory
		{
			get { return (string)GetValue(BaseDirectoryProperty); }
			set { SetValue(BaseDirectoryProperty, value); }
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// Text is recomputed only when ActionList itself is replaced, so changes made inside the
		/// same list object are not picked up until another list instance is assigned.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Null-conditional plus ?? gives "(empty)" both when the new list is null and when its
			// ToString returns null.
			if (e.Property == ActionListProperty)
				Text = e.NewValue?.ToString() ?? "(empty)";
		}
	}
}
