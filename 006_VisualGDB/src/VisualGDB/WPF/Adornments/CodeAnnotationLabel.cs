using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VisualGDB.WPF.Adornments
{
    /// <summary>
    /// A small clickable label shown among the code annotations above a line. Clicking it raises
    /// Clicked and, when it has popup content (given directly or made on demand by a factory),
    /// opens that content in a popup under the label.
    /// </summary>
    public class CodeAnnotationLabel : ContentControl, IDisposable
    {
        public enum IconType
        {
            None,
            Tracepoint,
        }

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(CodeAnnotationLabel), new PropertyMetadata(null, OnLabelChanged));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        readonly TextBlock _Text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Missing art: the icon is a blank placeholder of the icon's size.
        readonly Border _IconPlaceholder = new Border { Width = 12, Height = 12, Margin = new Thickness(0, 0, 3, 0), Visibility = Visibility.Collapsed };
        readonly Func<object> _PopupFactory;
        readonly bool _IconOnly;
        Popup _Popup;
        IconType _Icon;
        bool _Disposed;

        /// <summary>
        /// Content shown in the popup when the label is clicked; null for a label without a popup
        /// (unless a factory was given).
        /// </summary>
        public object PopupContent { get; set; }

        /// <summary>
        /// With a factory, makes new popup content each time the popup opens instead of reusing
        /// the first content.
        /// </summary>
        public bool AlwaysRecreatePopupContent { get; set; }

        public IconType Icon
        {
            get { return _Icon; }
            set
            {
                _Icon = value;
                _IconPlaceholder.Visibility = value == IconType.None ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public event Action Clicked;
        public event Action Disposed;

        public CodeAnnotationLabel()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_IconPlaceholder);
            panel.Children.Add(_Text);
            Content = panel;
            Cursor = Cursors.Hand;
            Foreground = Brushes.Gray;
            FontSize = 10;
        }

        /// <summary>
        /// A label that only raises Clicked (when clickHandler is not null).
        /// </summary>
        public CodeAnnotationLabel(string label, Action clickHandler)
            : this()
        {
            Label = label;
            if (clickHandler != null)
                Clicked += clickHandler;
        }

        /// <summary>
        /// A label whose popup content is made by popupFactory when the popup opens; an iconOnly
        /// label shows its icon without text.
        /// </summary>
        public CodeAnnotationLabel(string label, Func<object> popupFactory, bool iconOnly)
            : this()
        {
            _PopupFactory = popupFactory;
            _IconOnly = iconOnly;
            Label = label;
            UpdateText();
        }

        static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CodeAnnotationLabel)d).UpdateText();
        }

        void UpdateText()
        {
            _Text.Text = _IconOnly ? null : Label;
            _Text.Visibility = string.IsNullOrEmpty(_Text.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_Disposed)
                return;
            e.Handled = true;
            Clicked?.Invoke();
            ShowPopup();
        }

        void ShowPopup()
        {
            object content = PopupContent;
            if (_PopupFactory != null && (content == null || AlwaysRecreatePopupContent))
                PopupContent = content = _PopupFactory();
            if (content == null)
                return;
            if (_Popup == null)
                _Popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
            _Popup.Child = content as UIElement ?? new ContentControl { Content = content };
            _Popup.IsOpen = true;
        }

        public void Dispose()
        {
            if (_Disposed)
                return;
            _Disposed = true;
            if (_Popup != null)
            {
                _Popup.IsOpen = false;
                _Popup.Child = null;
            }
            Disposed?.Invoke();
        }
    }
}
