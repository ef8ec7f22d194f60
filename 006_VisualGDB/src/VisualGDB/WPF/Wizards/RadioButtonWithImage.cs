/*
 * Radio button that also carries a text, an image with a size (32 by default) and an IsRecommended
 * flag that fills a plain Suffix property with " (recommended)". OnPropertyChanged drives both the
 * suffix and, on runtimes older than version 4, a workaround that restores the IsChecked binding
 * after it has been dropped. Suffix raises its own PropertyChanged because it is not a dependency
 * property.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;

namespace VisualGDB.WPF.Wizards
{
    /// <summary>
    /// Interaction logic for RadioButtonWithImage.xaml
    /// </summary>
    public partial class RadioButtonWithImage : RadioButton, INotifyPropertyChanged
    {
        /// <summary>
        /// Environment.Version is the runtime version, so the workaround is active only on runtimes
        /// before version 4.
        /// </summary>
        static bool NeedsVersionWorkaround = Environment.Version.Major < 4;

        public RadioButtonWithImage()
        {
            InitializeComponent();
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            var d = TryFindResource(typeof(RadioButtonWithImage));
            var s = TryFindResource("VsRadioButtonStyle");
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RadioButtonWithImage), new PropertyMetadata(""));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set {  SetValue(TextProperty, value); }
        }

        string _Suffix;
        public string Suffix
        {   get { return _Suffix; }
            set { _Suffix = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Suffix")); }
        }

        public static readonly DependencyProperty IsRecommendedProperty = DependencyProperty.Register("IsRecommended", typeof(bool), typeof(RadioButtonWithImage), new PropertyMetadata(false));
        public bool IsRecommended
        {
            get { return (bool)GetValue(IsRecommendedProperty); }
            set {  SetValue(IsRecommendedProperty, value); }
        }

        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(RadioButtonWithImage), new PropertyMetadata(null));
        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set {  SetValue(ImageProperty, value); }
        }

        public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register("ImageSize", typeof(int), typeof(RadioButtonWithImage), new PropertyMetadata(32));
        public int ImageSize
        {
            get { return (int)GetValue(ImageSizeProperty); }
            set {  SetValue(ImageSizeProperty, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Guards against reentry, because calling SetBinding inside the handler can change
        /// IsChecked again and call OnPropertyChanged recursively.
        /// </summary>
        bool _BindingFixInProgress;

        /// <summary>
        /// Remembers the last binding seen on IsChecked so it can be reattached once the binding
        /// expression is gone.
        /// </summary>
        BindingTarget _IsCheckedBinding;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (NeedsVersionWorkaround && e.Property == IsCheckedProperty && !_BindingFixInProgress)
            {
                try
                {
                    _BindingFixInProgress = true;

                    var currentBinding =  GetBindingExpression(IsCheckedProperty);
                    // If a binding was known but IsChecked no longer has one, the new value is
                    // handed to the remembered target and its original binding is set again.
                    // Otherwise the current expression, possibly null, becomes the remembered one.
                    if ((_IsCheckedBinding?.IsBound).GetValueOrDefault() && currentBinding == null)
                    {
                        _IsCheckedBinding.TrySetValue(e.NewValue);
                        SetBinding(IsCheckedProperty, _IsCheckedBinding.Expression.ParentBinding);
                    }
                    else
                        _IsCheckedBinding = new BindingTarget(currentBinding, null);
                }
                finally
                {
                    _BindingFixInProgress = false;
                }
            }
            // Recomputed whenever IsRecommended changes: true gives " (recommended)" and false
            // gives null.
            if (e.Property == IsRecommendedProperty)
                Suffix = IsRecommended ? " (recommended)" : null;
        }
    }
}
