/*
 * A WPF editor control for the step list of an embedded integration test. When the bound Test
 * changes, it moves its CollectionChanged subscription to the new step collection and rebuilds the
 * lists of breakpoint and time label numbers. Inserted steps then extend those lists
 * incrementally. Hovering over a step item records an insertion index and shows the insert panel
 * at that item's top or bottom edge. Clicking a factory then inserts a new step at that index.
 * Edits and deletions raise SettingsChanged. File paths are shown relative to BaseDir.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using static VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet;
using static VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.EmbeddedIntegrationTest;

namespace VisualGDB.WPF.IntegrationTests
{
    /// <summary>
    /// Interaction logic for EmbeddedIntegrationTestEditor.xaml
    /// </summary>
    public partial class EmbeddedIntegrationTestEditor : UserControl
    {
        public enum TestEditorMode { Edit, Record, Play }
        public static readonly DependencyProperty BaseDirProperty = DependencyProperty.Register(nameof(BaseDir), typeof(string), typeof(EmbeddedIntegrationTestEditor), new PropertyMetadata(null));
        public static readonly DependencyProperty SuggestionContextProperty = DependencyProperty.Register(nameof(SuggestionContext), typeof(IEmbeddedIntegrationTestSuggestionContext), typeof(EmbeddedIntegrationTestEditor), new PropertyMetadata(null));
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(TestEditorMode), typeof(EmbeddedIntegrationTestEditor), new PropertyMetadata(TestEditorMode.Edit));
        /// <summary>
        /// Registered with the TestChanged callback, so assigning a new test rewires the step
        /// subscription and rebuilds the number lists.
        /// </summary>
        public static readonly DependencyProperty TestProperty = DependencyProperty.Register(nameof(Test), typeof(Test), typeof(EmbeddedIntegrationTestEditor), new PropertyMetadata(TestChanged));

        public interface ITestStepFactory
        {
            TestStep CreateStep();
        }
        /// <summary>
        /// Each entry creates a default-constructed step of its type, with Text as the label for
        /// the user to pick.
        /// </summary>
        public class TestStepFactory<_Type> : ITestStepFactory where _Type : TestStep, new()
        {
            public TestStepFactory(string text)
            {
                Text = text;
            }

            public string Text { get; private set; }

            public TestStep CreateStep()
            {
                return new _Type();
            }
        }

        /// <summary>
        /// The ID of the constructing thread, which the Test getter compares against to decide
        /// whether it must marshal the read.
        /// </summary>
        readonly int _MainThread;

        public EmbeddedIntegrationTest.BreakpointRequestType[] BreakpointRequestTypes { get; } = new[] { EmbeddedIntegrationTest.BreakpointRequestType.Function, EmbeddedIntegrationTest.BreakpointRequestType.CodeTag };

        /// <summary>
        /// Rebuilt from the CreateBreakpoint steps whenever the test is replaced.
        /// </summary>
        public ObservableCollection<int?> AllBreakpointNumbers { get; } = new ObservableCollection<int?>();

        public ObservableCollection<int> AllTimeLabelNumbers { get; } = new ObservableCollection<int>();

        public Dictionary<int, TestStep.CreateTimeLabel> AllTimeLabelNames = new Dictionary<int, TestStep.CreateTimeLabel>();
        /// <summary>
        /// The order of this array is the order in which the step kinds are offered for insertion.
        /// </summary>
        public ITestStepFactory[] TestStepFactories { get; } = new ITestStepFactory[]
        {
            new TestStepFactory<TestStep.CreateBreakpoint>("Create a new breakpoint"),
            new TestStepFactory<TestStep.ResumeExecution>("Resume/step"),
            new TestStepFactory<TestStep.ModifyBreakpoint>("Update a breakpint"),
            new TestStepFactory<TestStep.RunGDBCommand>("Run a GDB command"),
            new TestStepFactory<TestStep.SetExpressionValue>("Set Expression Value"),
            new TestStepFactory<TestStep.SetNextStatement>("Jump To Tag"),
            new TestStepFactory<TestStep.CheckCondition>("Check Condition"),
            new TestStepFactory<TestStep.VerifyLocation>("Verify Call Stack"),
            new TestStepFactory<TestStep.CreateTimeLabel>("Create a Time Label"),
            new TestStepFactory<TestStep.VerifyTimeLabel>("Verify Time Elapsed Since Time Label")
        };

        public EmbeddedIntegrationTestEditor()
        {
            InitializeComponent();
            _MainThread = Thread.CurrentThread.ManagedThreadId;
        }

        public Test Test
        {
            get
            {
                // Dependency properties may only be read on the owning thread, so other threads
                // read the value synchronously through the Dispatcher.
                if (_MainThread == Thread.CurrentThread.ManagedThreadId)
                    return (Test)GetValue(TestProperty);
                else
                    return (Test)Dispatcher.Invoke(() => GetValue(TestProperty));
            }
            set => SetValue(TestProperty, value);
        }

        public string BaseDir { get => (string)GetValue(BaseDirProperty); set => SetValue(BaseDirProperty, value); }
        public IEmbeddedIntegrationTestSuggestionContext SuggestionContext { get => (IEmbeddedIntegrationTestSuggestionContext)GetValue(SuggestionContextProperty); set => SetValue(SuggestionContextProperty, value); }
        public TestEditorMode Mode { get => (TestEditorMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

        /// <summary>
        /// OnTestChanged runs first, which moves the subscription and rebuilds the breakpoint
        /// numbers. The time label list is rebuilt here afterwards.
        /// </summary>
        private static void TestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = d as EmbeddedIntegrationTestEditor;
            editor.OnTestChanged(e.OldValue as Test, e.NewValue as Test);
            
            editor.AllTimeLabelNumbers.Clear();
            // -1 is always the first time label entry, ahead of the numbers of the CreateTimeLabel
            // steps.
            editor.AllTimeLabelNumbers.Add(-1);
            var steps = (e.NewValue as EmbeddedIntegrationTest)?.Steps;
            foreach(var step in steps.EnsureNotNull().OfType<TestStep.CreateTimeLabel>())
            {
                editor.AllTimeLabelNumbers.Add(step.LabelNumber);
            }
        }

        /// <summary>
        /// Detaching from the old collection keeps edits to a replaced test from changing this
        /// editor's lists.
        /// </summary>
        void OnTestChanged(Test oldTest, Test newTest)
        {
            if (oldTest is EmbeddedIntegrationTest old)
                old.Steps.CollectionChanged -= Steps_CollectionChanged;

            if (newTest is EmbeddedIntegrationTest n)
                n.Steps.CollectionChanged += Steps_CollectionChanged;

            // Hides the insert panel, because its stored position referred to the previous step
            // list.
            InsertButtonPanel.Visibility = Visibility.Collapsed;
            // Passing null args selects the full rebuild branch, which reads Test. Inside the
            // property callback, Test already returns the new value.
            Steps_CollectionChanged(null, null);
        }

        private void Steps_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Incremental updates only add numbers from inserted CreateBreakpoint and CreateTimeLabel
            // steps; removed or replaced steps leave their numbers in the list until the next full rebuild.
            if (e != null)
            {
                foreach (var s in e.NewItems.EnsureNotNull().OfType<TestStep.CreateBreakpoint>())
                {
                    AllBreakpointNumbers.Add(s.BreakpointNumber);
                }
                foreach (var s in e.NewItems.EnsureNotNull().OfType<TestStep.CreateTimeLabel>())
                {
                    AllTimeLabelNumbers.Add(s.LabelNumber);
                }
            }
            else
            {
                // Only the breakpoint numbers are rebuilt here. The time label list is rebuilt in
                // TestChanged.
                var steps = (Test as EmbeddedIntegrationTest)?.Steps;
                AllBreakpointNumbers.Clear();
                foreach (var s in steps.EnsureNotNull().OfType<TestStep.CreateBreakpoint>())
                {
                    AllBreakpointNumbers.Add(s.BreakpointNumber);
                }
            }
        }

        private void EditStep_Clicked(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TestStep step)
            {
                // Toggles the step's editing state. SettingsChanged fires only when the toggle
                // ends editing, not when it starts.
                if (!(step.IsEditing = !step.IsEditing))
                {
                    SettingsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void DeleteStep_Clicked(object sender, RoutedEventArgs e)
        {
            // The step is removed only after the user confirms the yes/no prompt.
            if ((sender as FrameworkElement)?.DataContext is TestStep step && MessageDialogs.AskYesNo($"Delete the '{step}' step?"))
            {
                (this.Test as EmbeddedIntegrationTest)?.Steps?.Remove(step);
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SettingsChanged;

        /// <summary>
        /// Overloads with this name are used as the handlers for selection changes and text
        /// changes. Both raise SettingsChanged.
        /// </summary>
        private void RaiseSettingsChangedEvent(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void GoToDefinition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's DataContext must be a BreakpointRequest. Navigation errors are
                // reported through HandleException instead of being thrown.
                if ((sender as FrameworkElement)?.DataContext is EmbeddedIntegrationTest.BreakpointRequest bp)
                {
                    SuggestionContext?.GoToLocation(bp);
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void RaiseSettingsChangedEvent(object sender, TextChangedEventArgs e)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Positions the insert panel centred on the hovered item's top edge, or on its bottom edge
        /// if the mouse is in the lower half. For example, take an item at y=100 that is 40 high,
        /// at index 2, with a 20-high panel: the panel goes at 90 for index 2, or at 130 for index
        /// 3.
        /// </summary>
        private void StepItem_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var source = sender as FrameworkElement;
            if (source == null)
            {
                InsertButtonPanel.Visibility = Visibility.Collapsed;
                return;
            }
            var pt = source.TranslatePoint(new Point(), this);
            double y = pt.Y - InsertButtonPanel.ActualHeight / 2;
            // The pattern fails when the test has no step list. A -1 index means the hovered item
            // is not in the list; in either case the panel is hidden.
            if (!((this.Test as EmbeddedIntegrationTest)?.Steps?.IndexOf(source.DataContext as TestStep) is int pos) || pos == -1)
            {
                InsertButtonPanel.Visibility = Visibility.Collapsed;
                return;
            }

            if (e.GetPosition(source).Y > source.ActualHeight / 2)
            {
                y += source.ActualHeight;
                pos++;
            }
            // Stored for Grid_MouseDown, which inserts the new step at this index.
            _NewElementPosition = pos;
            InsertButtonPanel.Visibility = Visibility.Visible;
            InsertButtonPanel.Margin = new Thickness(0, y, 0, 0);
        }

        /// <summary>
        /// The insertion index from the last hover over a step item, used when a factory is
        /// clicked.
        /// </summary>
        int _NewElementPosition;

        /// <summary>
        /// Creates a step from the clicked factory and inserts it at the last hovered position. The
        /// new step is opened for editing.
        /// </summary>
        private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var factory = (sender as FrameworkElement).DataContext as ITestStepFactory;
                var newElement = factory?.CreateStep();
                var steps = (this.Test as EmbeddedIntegrationTest)?.Steps;
                // A missing step list or a failed creation is turned into an exception, which the
                // catch reports through HandleException.
                if(steps == null)
                    throw new Exception("Not an embedded test");

                if(newElement == null)
                    throw new Exception("Failed to create a new step");
                newElement.IsEditing = true;

                if(newElement is TestStep.CreateBreakpoint bp)
                {
                    // A new breakpoint gets one more than the highest existing number. For
                    // example, existing numbers 1 and 3 give 4.
                    bp.BreakpointNumber = steps.OfType<TestStep.CreateBreakpoint>().MaxOrDefault(s => s.BreakpointNumber).GetValueOrDefault() + 1;
                }

                steps.Insert(_NewElementPosition, newElement);
                // Unchecks the insert toggle once the step has been added.
                this.InsertButton.IsChecked = false;
            }
            catch(Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        /// <summary>
        /// Browsing produces a path that is converted to one relative to BaseDir for the text box.
        /// The other direction combines the text with BaseDir and normalizes it to a full path.
        /// Nothing is mapped while either value is empty.
        /// </summary>
        private void FileSelector_MapPath(object sender, VelmeNex.WPF.FilesAndLists.MapPathEventArgs e)
        {
            if(string.IsNullOrEmpty(e.Path) || string.IsNullOrEmpty(BaseDir))
                return;
            if(e.Direction == VelmeNex.WPF.FilesAndLists.PathMapDirection.BrowseToTextBox)
                e.Path = PathUtils.GetRelativePath(BaseDir, e.Path, false);
            else
                e.Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseDir, e.Path));
        }
    }
}
