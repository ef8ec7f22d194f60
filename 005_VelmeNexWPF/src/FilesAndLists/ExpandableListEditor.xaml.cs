/*
 * Keeps a list of strings in two synchronized forms, a single separator-joined string (Text) and a
 * string array (Array), and, when expanded, shows the same data as a ListContext of typed,
 * editable items. A change to Text is split into Array, a change to Array is joined into Text, and
 * item edits flow back to both through the UpdateText callback that each ListContext receives. The
 * _OriginalTextUpdateInProgress flag is set around every such write so the property-change hook
 * does not bounce the change back or rebuild the list mid-edit. Item.Create picks an item class
 * from the ListType; Custom items come from handlers of the CreateCustomItem event. Buttons, keys
 * and drag-and-drop act on the current ListContext, which stays null until the control is first
 * expanded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// Interaction logic for ExpandableListEditor.xaml
    /// </summary>
    public partial class ExpandableListEditor : UserControl, INotifyPropertyChanged
    {
        public ExpandableListEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised after an outside change to Text or Array has been synchronized; edits made
        /// through the list go through UpdateText, which does not raise it.
        /// </summary>
        public event EventHandler TextChanged;

        /// <summary>
        /// Separator-joined form of the list, for example "a;b;c" with the default ';' separator.
        /// </summary>
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public ArrayWrapper Array { get { return (ArrayWrapper)GetValue(ArrayProperty); } set { SetValue(ArrayProperty, value); } }
        /// <summary>
        /// Resource key that TransformPath looks up to get the IFSAccessor passed to the path
        /// transformer.
        /// </summary>
        public string FSAccessorKey { get { return (string)GetValue(FSAccessorKeyProperty); } set { SetValue(FSAccessorKeyProperty, value); } }
        public VerticalAlignment VerticalTextBoxAlignment { get { return (VerticalAlignment)GetValue(VerticalTextBoxAlignmentProperty); } set { SetValue(VerticalTextBoxAlignmentProperty, value); } }
        public AutoPathTransformationTypes AllowedPathTransformations { get { return (AutoPathTransformationTypes)GetValue(AllowedPathTransformationsProperty); } set { SetValue(AllowedPathTransformationsProperty, value); } }
        /// <summary>
        /// Two-way by default with PropertyChanged as the trigger, so each edit inside the list
        /// reaches the bound source at once rather than on focus loss.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ExpandableListEditor), new FrameworkPropertyMetadata { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        public static readonly DependencyProperty ArrayProperty = DependencyProperty.Register("Array", typeof(ArrayWrapper), typeof(ExpandableListEditor), new FrameworkPropertyMetadata { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        public static readonly DependencyProperty FSAccessorKeyProperty = DependencyProperty.Register("FSAccessorKey", typeof(string), typeof(ExpandableListEditor), new PropertyMetadata(ModelTransformerKeys.DefaultFSAccessor));
        public static readonly DependencyProperty VerticalTextBoxAlignmentProperty = DependencyProperty.Register("VerticalTextBoxAlignment", typeof(VerticalAlignment), typeof(ExpandableListEditor), new PropertyMetadata(VerticalAlignment.Center));
        public static readonly DependencyProperty AllowedPathTransformationsProperty = DependencyProperty.Register("AllowedPathTransformations", typeof(AutoPathTransformationTypes), typeof(ExpandableListEditor), new PropertyMetadata(AutoPathTransformationTypes.SubstituteVariables));

        /// <summary>
        /// Replaced with a new ListContext rather than updated in place; the change notification
        /// lets XAML bindings switch to the new item collection.
        /// </summary>
        ListContext _ListDataContext;
        public ListContext ListDataContext { get { return _ListDataContext; } private set { _ListDataContext = value; OnPropertyChanged("ListDataContext"); } }
        bool _IsExpanded;
        /// <summary>
        /// Setting true builds the list from the current Array; setting false keeps the last
        /// context but hides it through ListVisibility.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return _IsExpanded;
            }
            set
            {
                _IsExpanded = value;
                // Runs on every true assignment, even when already expanded, so selection and any
                // item being edited are discarded.
                if (value)
                    ListDataContext = new ListContext(Array?.Data, Type, Separator, UpdateText, TransformPath, DoCreateCustomItem);
                // The three computed properties depend on _IsExpanded, so each needs its own
                // notification.
                OnPropertyChanged("IsExpanded");
                OnPropertyChanged("EditorVisibility");
                OnPropertyChanged("ListVisibility");
                OnPropertyChanged("IsNotExpanded");
            }
        }

        /// <summary>
        /// Lets bindings and XAML hand in any string sequence, which the converter below wraps.
        /// </summary>
        [TypeConverter(typeof(ArrayWrapperConverter))]
        public class ArrayWrapper
        {
            /// <summary>
            /// May be null: empty Text is split to a null array, not an empty one.
            /// </summary>
            public readonly string[] Data;
            public ArrayWrapper(string[] data) { Data = data; }
        }

        public class ArrayWrapperConverter : TypeConverter
        {
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                // String lists and arrays qualify; a single string does not, since it is a
                // sequence of chars, not of strings.
                if (typeof(IEnumerable<string>).IsAssignableFrom(sourceType))
                    return true;

                return false;
            }

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(string[]))
                    return true;

                return false;
            }

            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                if (!(value is IEnumerable<string> src))
                    return null;

                // ToArray copies the sequence, so later changes to the source collection do not
                // reach the wrapper.
                return new ArrayWrapper(src.ToArray());
            }

            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                if (!(value is ArrayWrapper src))
                    return null;
                if (destinationType == typeof(string[]))
                    return src.Data;
                else
                    return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies bindings of the plain CLR properties; dependency properties report through
        /// their own mechanism.
        /// </summary>
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Runs for every dependency property change; only Text and Array are synchronized here.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == TextProperty)
            {
                // A null Text counts as empty. Changes made by this control's own sync are skipped
                // so they do not echo back.
                if ((e.NewValue ?? "") is string txt && !_OriginalTextUpdateInProgress)
                {
                    if (IsExpanded)
                        ListDataContext = new ListContext(string.IsNullOrEmpty(txt) ? new string[0] : txt.Split(Separator), Type, Separator, UpdateText, TransformPath, DoCreateCustomItem);

                    try
                    {
                        // Set before Array is written so the Array branch below ignores the change
                        // it causes.
                        _OriginalTextUpdateInProgress = true;
                        // Empty text maps to a null array, whereas UpdateText maps an empty array
                        // to "".
                        var splitData = string.IsNullOrEmpty(txt) ? null : txt.Split(Separator);
                        // Array is written only when it differs element by element; the value is
                        // first offered to the existing binding, and only when that attempt
                        // reports failure is the property assigned locally.
                        if (!ArraysEqual(Array?.Data, splitData) && !new BindingTarget(GetBindingExpression(ArrayProperty), null).TrySetValue(splitData))
                            Array = new ArrayWrapper(splitData);
                        // Raised even when Array already matched the new text.
                        TextChanged?.Invoke(this, EventArgs.Empty);
                    }
                    finally
                    {
                        // Cleared in finally so a throwing setter cannot leave synchronization
                        // switched off.
                        _OriginalTextUpdateInProgress = false;
                    }
                }
            }
            else if (e.Property == ArrayProperty)
            {
                // Accepts either a raw string array or a wrapper; a null array, or a wrapper
                // holding null, leaves Text and the list as they were.
                if (ExtractStringArray(e.NewValue) is string[] array && !_OriginalTextUpdateInProgress)
                {
                    if (IsExpanded)
                        ListDataContext = new ListContext(array, Type, Separator, UpdateText, TransformPath, DoCreateCustomItem);
                    try
                    {
                        _OriginalTextUpdateInProgress = true;
                        // For example ["a","b"] becomes "a;b", and an empty array becomes "".
                        string data = string.Join(new string(Separator, 1), array);
                        if (Text != data && !new BindingTarget(GetBindingExpression(TextProperty), null).TrySetValue(data))
                            Text = data;
                        TextChanged?.Invoke(this, EventArgs.Empty);
                    }
                    finally
                    {
                        _OriginalTextUpdateInProgress = false;
                    }
                }
            }
        }

        /// <summary>
        /// Raises CreateCustomItem and returns whatever a handler put into CreatedItem, which is
        /// null when no handler sets it.
        /// </summary>
        private ListContext.Item.CustomItemBase DoCreateCustomItem(string arg, ListContext ctx)
        {
            var arg2 = new CreateCustomItemEventArgs { String = arg, ListContext = ctx };
            CreateCustomItem?.Invoke(this, arg2);
            return arg2.CreatedItem;
        }

        /// <summary>
        /// The new value may arrive as either form, so both are unwrapped; anything else gives
        /// null.
        /// </summary>
        private string[] ExtractStringArray(object val)
        {
            if (val is string[] arr)
                return arr;
            else if (val is ArrayWrapper w)
                return w.Data;
            else
                return null;
        }

        /// <summary>
        /// Rebases a path between absolute and relative form (to relative when isRelative is set) through resources found
        /// by key. With no transformer resource the path comes back unchanged.
        /// </summary>
        private string TransformPath(string arg1, bool isRelative)
        {
            // TryFindResource searches this element, its ancestors and the application resources,
            // giving null when the key is missing or the resource has another type.
            var transformer = TryFindResource(PathTransformerKey) as IPathTransformer;
            var args = new RebasePathEventArgs { Accessor = TryFindResource(FSAccessorKey) as IFSAccessor, Direction = isRelative ? RelativePathTransformDirection.AbsoluteToRelative : RelativePathTransformDirection.RelativeToAbsolute, Path = arg1 };
            if (transformer != null)
                transformer.RebasePath(args);
            // The transformer works on the args object, so its rewritten path is read back from
            // it.
            return args.Path;
        }

        /// <summary>
        /// Two nulls are equal, null and non-null are not; otherwise elements are compared in order
        /// with ordinal string equality.
        /// </summary>
        private static bool ArraysEqual(string[] arr1, string[] arr2)
        {
            if (arr1 == null && arr2 == null)
                return true;
            if (arr1 == null || arr2 == null)
                return false;
            if (arr1.Length != arr2.Length)
                return false;

            for (int i = 0; i < arr2.Length; i++)
                if (arr1[i] != arr2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// True while this control itself is writing Text or Array; shared by OnPropertyChanged and
        /// UpdateText as a re-entry guard.
        /// </summary>
        bool _OriginalTextUpdateInProgress;

        /// <summary>
        /// Callback handed to each ListContext and invoked after every item edit. Because the flag
        /// is set, the resulting property changes do not rebuild ListDataContext, which would
        /// otherwise replace the item being typed into on each keystroke.
        /// </summary>
        private void UpdateText(string[] array)
        {
            try
            {
                _OriginalTextUpdateInProgress = true;
                string data;
                // Null and empty arrays both produce "", so an emptied list clears Text.
                if (array == null || array.Length == 0)
                    data = "";
                else
                    data = string.Join(new string(Separator, 1), array);

                // Text is written before Array, each only when it differs, each first through its
                // binding.
                if (Text != data && !new BindingTarget(GetBindingExpression(TextProperty), null).TrySetValue(data))
                    Text = data;
                if (!ArraysEqual(Array?.Data, array) && !new BindingTarget(GetBindingExpression(ArrayProperty), null).TrySetValue(array))
                    Array = new ArrayWrapper(array);
            }
            catch { }
            finally
            {
                _OriginalTextUpdateInProgress = false;
            }
        }

        /// <summary>
        /// Handlers must set CreatedItem for ListType.Custom; Item.Create uses whatever they
        /// return.
        /// </summary>
        public event EventHandler<CreateCustomItemEventArgs> CreateCustomItem;

        public class CreateCustomItemEventArgs : EventArgs
        {
            public string String;
            public ListContext.Item.CustomItemBase CreatedItem;
            public ListContext ListContext;
        }

        /// <summary>
        /// Plain property, read only when a ListContext is built, so a change takes effect at the
        /// next rebuild.
        /// </summary>
        public ListType Type { get; set; }

        public DataTemplate CustomItemTemplate { get { return (DataTemplate)GetValue(CustomItemTemplateProperty); } set { SetValue(CustomItemTemplateProperty, value); } }
        public static readonly DependencyProperty CustomItemTemplateProperty = DependencyProperty.Register("CustomItemTemplate", typeof(DataTemplate), typeof(ExpandableListEditor));

        /// <summary>
        /// Changes to Separator are not handled in OnPropertyChanged, so existing Text and Array
        /// are not re-split until one of them changes.
        /// </summary>
        public char Separator { get { return (char)GetValue(SeparatorProperty); } set { SetValue(SeparatorProperty, value); } }
        public static readonly DependencyProperty SeparatorProperty = DependencyProperty.Register("Separator", typeof(char), typeof(ExpandableListEditor), new PropertyMetadata(';'));

        /// <summary>
        /// Null until the control is first expanded, which is why every handler below uses ?. and
        /// does nothing before then.
        /// </summary>
        ListContext List { get { return ListDataContext; } }

        void Add_Click(object sender, RoutedEventArgs e)
        {
            List?.Add();
        }

        void Remove_Click(object sender, RoutedEventArgs e)
        {
            List?.RemoveSelection();
        }

        void Edit_Click(object sender, RoutedEventArgs e)
        {
            List?.EditSelection();
        }

        void Up_Click(object sender, RoutedEventArgs e)
        {
            List?.MoveSelection(true);
        }

        void Down_Click(object sender, RoutedEventArgs e)
        {
            List?.MoveSelection(false);
        }

        /// <summary>
        /// Hands the full current selection to the context; items that left the selection also
        /// leave edit mode.
        /// </summary>
        void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            List?.UpdateSelection(list.SelectedItems, e.RemovedItems);
        }

        /// <summary>
        /// The item comes from the DataContext of the clicked element, so double-clicks on empty
        /// list space find nothing and are ignored.
        /// </summary>
        void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (((e.OriginalSource as FrameworkElement)?.DataContext) as ListContext.Item)?.OnDoubleClick();
        }

        private void list_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Return ends editing of the item the text box belongs to.
        /// </summary>
        void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if ((sender as TextBox)?.DataContext is ListContext.Item it)
                    it.IsEditing = false;
            }
        }

        /// <summary>
        /// Runs when an item's edit box turns visible after IsEditing becomes true: its text is
        /// selected so typing replaces it.
        /// </summary>
        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool nv && nv)
            {
                if (sender is FrameworkElement elt)
                {
                    (elt as TextBox)?.SelectAll();
                    // Focus is moved into the edit box unless its focus scope already names it
                    // as the focused element.
                    if (!(VisualTreeHelper.GetParent(elt) is DependencyObject parent && FocusManager.GetFocusedElement(parent) == elt))
                        elt.Focus();
                }
            }
        }

        /// <summary>
        /// Delete removes all selected items through the same path as the Remove button.
        /// </summary>
        private void list_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                List?.RemoveSelection();
            }
        }

        /// <summary>
        /// Position of the last left-button press, relative to the list; the start point for the
        /// drag threshold.
        /// </summary>
        Point _MouseDownPos;

        private void list_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(e.LeftButton == MouseButtonState.Pressed)
            {
                var lb = sender as ListBox;
                var tlb = lb;

                // The threshold is a squared distance: a move of (3,4) gives 25 and starts no
                // drag, while (4,4) gives 32 and does. The payload is an empty string because
                // list_Drop reads the list's selection instead.
                if (tlb != null && lb.SelectedItems.Count > 0 && DistanceSquare(_MouseDownPos, e.GetPosition(list)) > 25)
                {
                    // Comparing with false also skips the drag when List is null, and no drag
                    // starts while an item is being edited.
                    if (List?.IsEditingAnyElements() == false)
                        DragDrop.DoDragDrop(lb, "", DragDropEffects.Move);
                }
            }
        }

        private double DistanceSquare(Point left, Point right)
        {
            return (left.X - right.X) * (left.X - right.X) + (left.Y - right.Y) * (left.Y - right.Y);
        }

        /// <summary>
        /// Both the bounds and the point are in the item's own coordinates, as IndexFromPoint
        /// obtains the point relative to that item.
        /// </summary>
        private static bool IsMouseOverTarget(Visual target, Point point)
        {
            return VisualTreeHelper.GetDescendantBounds(target).Contains(point);
        }

        /// <summary>
        /// Scans the items in order; ones without a generated container are skipped, and a pointer
        /// over none of them gives null.
        /// </summary>
        private int? IndexFromPoint(DragEventArgs e)
        {
            for (int i = 0; i < list.Items.Count; ++i)
            {
                if (list.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem item && IsMouseOverTarget(item, e.GetPosition(item)))
                    return i;
            }

            return null;
        }

        private void list_Drop(object sender, DragEventArgs e)
        {
            // Only drops whose source is this list are handled; dropping past the last item
            // appends at Items.Count.
            if (e.Source == list)
            {
                List?.MoveItems(list.SelectedItems, IndexFromPoint(e) ?? list.Items.Count);
            }
        }

        private void list_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                _MouseDownPos = e.GetPosition(list);
        }

        private void txtMain_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled stops Return from routing any further once editing ends.
                e.Handled = true;
                if ((sender as FrameworkElement)?.DataContext is ListContext.Item it)
                    it.IsEditing = false;
            }
        }

        /// <summary>
        /// Holds one Item per list element in display order; every edit, add, remove or move is
        /// pushed back through the _UpdateText callback as the array from ToArray.
        /// </summary>
        public class ListContext : INotifyPropertyChanged
        {
            public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();
            ListType _Type;
            char _Separator;
            Action<string[]> _UpdateText;
            private readonly Func<string, bool, string> _TransformPath;
            private readonly Func<string, ListContext, Item.CustomItemBase> _CreateCustomItem;
            /// <summary>
            /// False while the constructor fills Items: item constructors set properties that call
            /// UpdateText, and this keeps those partial arrays from reaching the control.
            /// </summary>
            bool _Initialized;
            public ListContext(string[] array, ListType type, char separator, Action<string[]> updateText, Func<string, bool, string> transformPath, Func<string, ListContext, Item.CustomItemBase> createCustomItem)
            {
                _Type = type;
                _Separator = separator;
                _UpdateText = updateText;
                _TransformPath = transformPath;
                _CreateCustomItem = createCustomItem;
                if (array != null)
                    foreach (var a in array)
                        Items.Add(Item.Create(a, this));
                _Initialized = true;
            }

            /// <summary>
            /// Null when no transform function was given; FolderWithRelFlag then keeps the old
            /// path.
            /// </summary>
            string TranslatePath(string oldValue, bool toRelative)
            {
                return _TransformPath?.Invoke(oldValue, toRelative);
            }

            /// <summary>
            /// Adds an empty item already in edit mode and selected; the text gains it at once, so
            /// "a;b" becomes "a;b;".
            /// </summary>
            internal void Add()
            {
                var newElt = Item.Create("", this);
                newElt.IsEditing = true;
                Items.Add(newElt);
                SelectedIndex = Items.Count - 1;
                UpdateText();
            }

            void UpdateText()
            {
                if (_Initialized)
                    _UpdateText?.Invoke(ToArray());
            }

            /// <summary>
            /// Each item serializes itself, so the type-specific prefixes and "=" parts appear
            /// here.
            /// </summary>
            public string[] ToArray() { return Items.Select(i => i.ToString()).ToArray(); }
            public override string ToString() { return string.Join(new string(_Separator, 1), ToArray()); }

            int _SelectedIndex;
            Item[] _SelectedItems;


            /// <summary>
            /// Removes each selected item still present and then selects whatever now sits where
            /// the last one was removed. Example: [a,b,c,d] with b and d selected leaves [a,c]; the
            /// index is 2, not below the count of 2, so no selection is set.
            /// </summary>
            internal void RemoveSelection()
            {
                int newIndex = 0;
                if (_SelectedItems != null)
                    foreach (var i in _SelectedItems)
                    {
                        int pos = Items.IndexOf(i);
                        if (pos != -1)
                        {
                            Items.RemoveAt(pos);
                            newIndex = pos;
                        }
                    }

                UpdateText();
                if (newIndex < Items.Count)
                    SelectedIndex = newIndex;
            }

            /// <summary>
            /// Only the first selected item, in the order the list reported, enters edit mode.
            /// </summary>
            internal void EditSelection()
            {
                if (_SelectedItems != null)
                    foreach (var i in _SelectedItems)
                    {
                        i.IsEditing = true;
                        break;
                    }
            }

            /// <summary>
            /// Each selected item moves one step past an unselected neighbour, scanning toward the
            /// direction of movement so selected blocks stay together. Example: [a,b,c] with b and
            /// c selected, moving up: b moves to give [b,a,c], then c gives [b,c,a]. A selected
            /// item at the edge, or behind one that could not move, stays.
            /// </summary>
            internal void MoveSelection(bool up)
            {
                var selected = new HashSet<Item>();
                if (_SelectedItems == null)
                    return;
                foreach (var v in _SelectedItems)
                    selected.Add(v);

                if (up)
                {
                    for (int i = 0; i < Items.Count; i++)
                    {
                        var curr = Items[i];
                        if (selected.Contains(curr) && i > 0 && !selected.Contains(Items[i - 1]))
                            Items.Move(i, i - 1);
                    }
                }
                else
                {
                    // Starts at the second-to-last item, because the last one has nowhere to move
                    // down to.
                    for (int i = Items.Count - 2; i >= 0; i--)
                    {
                        var curr = Items[i];
                        if (selected.Contains(curr) && i < (Items.Count - 1) && !selected.Contains(Items[i + 1]))
                            Items.Move(i, i + 1);
                    }
                }
                UpdateText();
            }

            /// <summary>
            /// True only for FolderWithRelFlag lists; new empty folder items then start in relative
            /// mode.
            /// </summary>
            public bool RelativePathsByDefault { get { return _Type == ListType.FolderWithRelFlag; } }

            internal void UpdateSelection(IList allSelectedItems, IList removedItems)
            {
                // Copied to an array so later changes to the list's selection collection do not
                // alter this snapshot.
                _SelectedItems = allSelectedItems.OfType<Item>().ToArray();

                if (removedItems != null)
                    foreach (var v in removedItems.OfType<Item>())
                        v.IsEditing = false;
            }



            public event PropertyChangedEventHandler PropertyChanged;

            public int SelectedIndex { get { return _SelectedIndex; } set { _SelectedIndex = value; OnPropertyChanged("SelectedIndex"); } }

            void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// Removes each listed item, decreasing pos for each one taken from before it, then
            /// inserts them together in list order. Example: [a,b,c,d] dropping a on d (pos 3): pos
            /// becomes 2, removal gives [b,c,d], insertion gives [b,c,a,d], so the moved item lands
            /// before the one under the pointer.
            /// </summary>
            public void MoveItems(IList lst, int pos)
            {
                var items = new List<Item>();
                // Returns without moving anything until a selection has been reported through
                // UpdateSelection.
                if (_SelectedItems == null)
                    return;

                foreach (Item v in lst.OfType<Item>().ToArray())
                {
                    int current = Items.IndexOf(v);
                    if (current != -1)
                    {
                        if (pos > current)
                            pos--;

                        Items.RemoveAt(current);
                        items.Add(v);
                    }
                }

                if (pos < 0)
                    pos = 0;
                if (pos > Items.Count)
                    pos = Items.Count;

                foreach (Item v in items)
                    Items.Insert(pos++, v);

                UpdateText();
            }

            /// <summary>
            /// Used by list_MouseMove so that dragging over an edit box does not start a reorder.
            /// </summary>
            internal bool IsEditingAnyElements()
            {
                foreach (var it in Items)
                    if (it.IsEditing)
                        return true;
                return false;
            }

            /// <summary>
            /// Each subclass parses one list element in its constructor and rebuilds it in
            /// ToString; property setters call RebuildOriginalText so every edit reaches the
            /// control immediately.
            /// </summary>
            public abstract class Item : INotifyPropertyChanged
            {
                bool _IsEditing;

                readonly ListContext _Context;

                protected Item(ListContext ctx)
                {
                    _Context = ctx;
                }

                public bool IsEditing { get { return _IsEditing; } set { _IsEditing = value; OnPropertyChanged("IsEditing"); OnPropertyChanged("EditVisibility"); OnPropertyChanged("NormalVisibility"); } }

                protected void OnPropertyChanged(string name)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }


                /// <summary>
                /// Hidden keeps the edit box's layout space when not editing, while the normal view
                /// collapses entirely during editing.
                /// </summary>
                public Visibility EditVisibility { get { return IsEditing ? Visibility.Visible : Visibility.Hidden; } }
                public Visibility NormalVisibility { get { return IsEditing ? Visibility.Collapsed : Visibility.Visible; } }

                public abstract override string ToString();

                protected void RebuildOriginalText()
                {
                    _Context.UpdateText();
                }

                public event PropertyChangedEventHandler PropertyChanged;

                public class PlainStringBase : Item
                {
                    string _Text;
                    /// <summary>
                    /// The change notification is raised before the context rebuilds the joined
                    /// text.
                    /// </summary>
                    public string Text { get { return _Text; } set { _Text = value; OnPropertyChanged("Text"); RebuildOriginalText(); } }

                    public PlainStringBase(ListContext ctx, string text) : base(ctx) { Text = text; }

                    public override string ToString()
                    {
                        return Text;
                    }
                }

                public class PlainString : PlainStringBase
                {
                    public PlainString(ListContext ctx, string text) : base(ctx, text) { }
                }

                /// <summary>
                /// Behaves like PlainString in every respect; only the type differs.
                /// </summary>
                public class File : PlainStringBase
                {
                    public File(ListContext ctx, string text) : base(ctx, text) { }
                }

                public class Folder : PlainStringBase
                {
                    public Folder(ListContext ctx, string text) : base(ctx, text) { }
                }

                public class FolderWithRelFlag : PlainStringBase
                {
                    public FolderWithRelFlag(ListContext ctx, string text) : base(ctx, text)
                    {
                        // A path counts as relative unless it starts with a slash or backslash or
                        // has a drive colon at index 1: "C:\x" and "\x" are absolute, "sub\dir" is
                        // relative. Empty text uses the context's default.
                        if(!string.IsNullOrEmpty(text))
                            _RequestRelativePaths = !(text.StartsWith("/") || text.StartsWith("\\") || (text.Length >= 2 && text[1] == ':'));
                        else
                            _RequestRelativePaths = ctx.RelativePathsByDefault;

                    }

                    bool _RequestRelativePaths;
                    /// <summary>
                    /// The flag is not stored in the joined text; on reload it is derived again
                    /// from the shape of the path.
                    /// </summary>
                    public bool RequestRelativePaths
                    {
                        get { return _RequestRelativePaths; }
                        set
                        {
                            if (value == _RequestRelativePaths)
                                return;

                            var oldVal = Text;
                            // Text is set before the flag, so the rebuilt text already carries the
                            // translated path; a null translation keeps the old one.
                            Text = _Context.TranslatePath(oldVal, value) ?? oldVal;
                            _RequestRelativePaths = value;
                            OnPropertyChanged("RequestRelativePaths");
                        }
                    }
                }

                public class StringWithFlag : Item
                {
                    string _Text;
                    bool _Flag;

                    /// <summary>
                    /// "+x" gives Flag true and "-x" gives Flag false, both with Text "x"; any
                    /// other text keeps Flag false, so "abc" is written back as "-abc".
                    /// </summary>
                    public StringWithFlag(ListContext ctx, string text) : base(ctx)
                    {
                        if (text.StartsWith("+"))
                        {
                            Text = text.Substring(1);
                            Flag = true;
                        }
                        else if (text.StartsWith("-"))
                        {
                            Text = text.Substring(1);
                            Flag = false;
                        }
                        else
                            Text = text;
                    }

                    public string Text { get { return _Text; } set { _Text = value; OnPropertyChanged("Text"); RebuildOriginalText(); } }
                    public bool Flag { get { return _Flag; } set { _Flag = value; OnPropertyChanged("Flag"); RebuildOriginalText(); } }
                    public override string ToString() { return (Flag ? "+" : "-") + Text; }
                }

                public class StringWithOptionalMinus : Item
                {
                    string _Text;
                    bool _Flag;

                    /// <summary>
                    /// Only a leading "-" clears the flag; "abc" stays "abc" and "-abc" stays
                    /// "-abc" when written back.
                    /// </summary>
                    public StringWithOptionalMinus(ListContext ctx, string text) : base(ctx)
                    {
                        if(text.StartsWith("-"))
                        {
                            Text = text.Substring(1);
                            Flag = false;
                        }
                        else
                        {
                            Text = text;
                            Flag = true;
                        }
                    }

                    public string Text { get { return _Text; } set { _Text = value; OnPropertyChanged("Text"); RebuildOriginalText(); } }
                    public bool Flag { get { return _Flag; } set { _Flag = value; OnPropertyChanged("Flag"); RebuildOriginalText(); } }
                    public override string ToString() { return (Flag ? "" : "-") + Text; }
                }

                /// <summary>
                /// Base for items returned by CreateCustomItem handlers for ListType.Custom.
                /// </summary>
                public abstract class CustomItemBase : Item
                {
                    public CustomItemBase(ListContext ctx) : base(ctx)
                    {
                    }
                }

                public class KeyValue : Item
                {
                    string _Key;
                    string _Value;

                    public string Key
                    {
                        get { return _Key; }
                        set
                        {
                            _Key = value;
                            // Unlike the other item types, the joined text is rebuilt before the
                            // change notification.
                            RebuildOriginalText();
                            OnPropertyChanged("Key");
                        }
                    }
                    public string Value
                    {
                        get { return _Value; }
                        set
                        {
                            _Value = value;
                            RebuildOriginalText();
                            OnPropertyChanged("Value");
                        }
                    }

                    public KeyValue(ListContext ctx, string text) : base(ctx)
                    {
                        // Splits at the first '=', so "A=b=c" gives Key "A" and Value "b=c";
                        // without '=' the whole text is the key.
                        int pos = text.IndexOf('=');
                        if (pos == -1)
                            Key = text;
                        else
                        {
                            Key = text.Substring(0, pos);
                            Value = text.Substring(pos + 1);
                        }
                    }

                    public override string ToString()
                    {
                        // An empty value drops the "=", so "A=" is written back as "A".
                        if (string.IsNullOrEmpty(Value))
                            return Key;
                        else
                            return Key + "=" + Value;
                    }
                }

                /// <summary>
                /// Chooses the item class from the context's list type; values outside the enum
                /// throw.
                /// </summary>
                public static Item Create(string text, ListContext ctx)
                {
                    switch (ctx._Type)
                    {
                        case ListType.String:
                            return new PlainString(ctx, text);
                        case ListType.Variable:
                            return new KeyValue(ctx, text);
                        case ListType.File:
                            return new File(ctx, text);
                        case ListType.Folder:
                            return new Folder(ctx, text);
                        case ListType.FolderWithRelFlag:
                            return new FolderWithRelFlag(ctx, text);
                        case ListType.StringWithFlag:
                            return new StringWithFlag(ctx, text);
                        case ListType.StringWithOptionalMinus:
                            return new StringWithOptionalMinus(ctx, text);
                        case ListType.Custom:
                            // Goes through DoCreateCustomItem, so the result is whatever the
                            // CreateCustomItem handlers supplied.
                            return ctx._CreateCustomItem(text, ctx);
                        default:
                            throw new Exception("Invalid list type: " + ctx._Type);
                    }
                }

                /// <summary>
                /// Sets edit mode, which makes the edit box visible and lets
                /// TextBox_IsVisibleChanged select and focus it.
                /// </summary>
                public void OnDoubleClick()
                {
                    IsEditing = true;
                }
            }
        }

        /// <summary>
        /// Computed from IsExpanded, whose setter raises the notifications for these three
        /// properties.
        /// </summary>
        public bool IsNotExpanded { get { return !IsExpanded; } }
        public Visibility EditorVisibility { get { return Visibility.Visible; } }
        public Visibility ListVisibility { get { return IsExpanded ? Visibility.Visible : Visibility.Collapsed; } }

        bool _ShowReorderingButtons = true;
        public bool ShowReorderingButtons { get { return _ShowReorderingButtons; } set { _ShowReorderingButtons = value; OnPropertyChanged("ShowReorderingButtons"); } }

        public Visibility ReorderingButtonVisibility { get { return ShowReorderingButtons ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// Each value maps to one item class in Item.Create; Custom relies on the CreateCustomItem
        /// event.
        /// </summary>
        public enum ListType
        {
            String = 0,
            Variable = 1,
            File = 2,
            Folder = 3,
            FolderWithRelFlag = 4,
            StringWithFlag = 5,
            StringWithOptionalMinus = 6,
            Custom = 7,
        }

        /// <summary>
        /// Resource key that TransformPath looks up to find the IPathTransformer; with no such
        /// resource, paths pass through unchanged.
        /// </summary>
        public static readonly DependencyProperty PathTransformerKeyProperty = DependencyProperty.Register("PathTransformerKey", typeof(string), typeof(ExpandableListEditor),
            new PropertyMetadata(ModelTransformerKeys.DefaultPathTransformer));

        public string PathTransformerKey
        {
            get { return (string)GetValue(PathTransformerKeyProperty); }
            set { SetValue(PathTransformerKeyProperty, value); }
        }
    }
}
