/*
 * Provides a text box user control with a clear button and hover brushes for its markup. Text
 * binds two-way by default. Clearing sets Text to null through BindingTarget.SetValueOrBind with
 * SetValueOptions.Current. FocusOnTextBox moves keyboard focus to the inner box rather than the
 * user control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace VelmeNex.WPF.SmartTextEditors
{
    /// <summary>
    /// Interaction logic for ClearableTextBox.xaml
    /// </summary>
    public partial class ClearableTextBox : UserControl
    {
        #region Static fields
        /// <summary>
        /// Passing no metadata leaves the brush default as null.
        /// </summary>
        public static readonly DependencyProperty HoverFillProperty =
         DependencyProperty.Register("HoverFill", typeof(Brush), typeof(ClearableTextBox), null);

        public static readonly DependencyProperty HoverBorderProperty =
         DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(ClearableTextBox), null);

        /// <summary>
        /// BindsTwoWayByDefault makes a binding declared without a Mode write edits back to its
        /// source.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ClearableTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        #endregion

        #region Properties
        public Brush HoverFill
        {
            get { return (Brush)GetValue(HoverFillProperty); }
            set { SetValue(HoverFillProperty, value); }
        }

        public Brush HoverBorder
        {
            get { return (Brush)GetValue(HoverBorderProperty); }
            set { SetValue(HoverBorderProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        #endregion

        public ClearableTextBox()
        {
            InitializeComponent();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            BindingTarget.SetValueOrBind(this, TextProperty, null, SetValueOptions.Current);
        }

        public void FocusOnTextBox()
        {
            txtBox.Focus();
        }
    }
}
