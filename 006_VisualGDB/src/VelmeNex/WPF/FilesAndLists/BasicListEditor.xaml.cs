/*
 * Wraps a text box (txt) with a button so that a subscriber of EditValue can edit the text, and
 * keeps a bound Text source in step with typing. Values set on the Text dependency property reach
 * the box through TextChanged. Edits in the box go back to the source by writing the binding's
 * path property through reflection.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for BasicListEditor.xaml
    /// </summary>
    public partial class BasicListEditor : UserControl
    {
        public BasicListEditor()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return txt.Text; }

            set { txt.Text = value; }
        }

        public bool IsReadOnly
        {
            get
            {
                return (bool)GetValue(IsReadOnlyProperty);
            }
            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(BasicListEditor), new PropertyMetadata(false));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(BasicListEditor), new PropertyMetadata(new PropertyChangedCallback(TextChanged)));

        private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BasicListEditor).txt.Text = e.NewValue?.ToString();
        }

        public class EditListEventArgs : EventArgs
        {
            public string Text;
        }

        public event EventHandler<EditListEventArgs> EditValue;

        /// <summary>
        /// Handlers get the current text and may replace args.Text. Whatever is left there becomes
        /// the new text, so with no subscriber the text is reassigned unchanged.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var args = new EditListEventArgs { Text = Text };
            EditValue?.Invoke(this, args);
            Text = args.Text;
        }

        private void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The property is looked up by the whole path string, so a nested path such as A.B
            // finds nothing and the resulting exception is swallowed, leaving the source
            // unchanged.
            var be = GetBindingExpression(TextProperty);
            if (be != null)
                try
                {
                    var item = be.DataItem;
                    item.GetType().GetProperty(be.ParentBinding.Path.Path).SetValue(item, txt.Text, null);
                    // Re-reads the source into TextProperty so the dependency property matches the
                    // value just written.
                    be.UpdateTarget();
                }
                catch
                {
                }
        }
    }
}
