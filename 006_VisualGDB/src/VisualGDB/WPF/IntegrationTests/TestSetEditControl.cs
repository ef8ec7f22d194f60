/*
 * Editor control for a VisualGDBTestSet, with an IsUnsaved flag that tracks whether the shown set
 * has been edited. Assigning a new TestSet clears the flag through the property-changed callback.
 * Deleting a test, or any event routed to SetUnsavedFlag, sets it, and nothing else in the control
 * resets it. RecordNewTest forwards the record-another-test click to the host, and BaseDir and
 * SuggestionContext are passed through as dependency properties.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF.IntegrationTests
{
    /// <summary>
    /// Interaction logic for TestSetEditControl.xaml
    /// </summary>
    public partial class TestSetEditControl : UserControl
    {
        public TestSetEditControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty BaseDirProperty = DependencyProperty.Register("BaseDir", typeof(string), typeof(TestSetEditControl), new PropertyMetadata(null, null));

        public static readonly DependencyProperty TestSetProperty = DependencyProperty.Register("TestSet", typeof(VisualGDBTestSet),
                                                            typeof(TestSetEditControl), new PropertyMetadata(null, TestSetChanged));

        public VisualGDBTestSet TestSet
        {
            get { return (VisualGDBTestSet)GetValue(TestSetProperty); }
            set { SetValue(TestSetProperty, value); }
        }

        public string BaseDir
        {
            get { return (string)GetValue(BaseDirProperty); }
            set { SetValue(BaseDirProperty, value); }
        }

        /// <summary>
        /// Runs whenever TestSet gets a new value, so a freshly assigned set starts out as saved.
        /// </summary>
        private static void TestSetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TestSetEditControl).IsUnsaved = false;
        }

        public bool IsUnsaved { get; set; }

        private void DeleteTest_Clicked(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the Test row it belongs to; clicks from
            // elements without one are ignored.
            var t = (sender as FrameworkElement)?.DataContext as VisualGDBTestSet.Test;
            if (t == null)
                return;
            if (MessageDialogs.AskYesNo("Do you want to delete the " + t.Name + " test?", new object[0]))
            {
                // The test is removed only after the user confirms, and only then is the set
                // marked unsaved.
                TestSet.Tests.Remove(t);
                IsUnsaved = true;
            }
        }

        private void SetUnsavedFlag(object sender, TextChangedEventArgs e)
        {
            IsUnsaved = true;
        }

        public static readonly DependencyProperty SuggestionContextProperty = DependencyProperty.Register("SuggestionContext", typeof(IEmbeddedIntegrationTestSuggestionContext), typeof(TestSetEditControl), new PropertyMetadata(null, null));

        public IEmbeddedIntegrationTestSuggestionContext SuggestionContext
        {
            get { return (IEmbeddedIntegrationTestSuggestionContext)GetValue(SuggestionContextProperty); }
            set { SetValue(SuggestionContextProperty, value); }
        }

        /// <summary>
        /// This overload takes plain EventArgs, so events that are not text changes can mark the
        /// set unsaved too.
        /// </summary>
        private void SetUnsavedFlag(object sender, EventArgs e)
        {
            IsUnsaved = true;
        }

        public event EventHandler RecordNewTest;

        /// <summary>
        /// The click's RoutedEventArgs are passed on as the event's arguments.
        /// </summary>
        private void RecordAnotherTest_Click(object sender, RoutedEventArgs e)
        {
            RecordNewTest?.Invoke(this, e);
        }
    }
}
