/*
 * Two WPF multi-value converters turn a number plus an EmbeddedIntegrationTest into display text
 * by looking the number up in a dictionary built from the test's steps. Each converter keeps the
 * step collection it last saw and subscribes to its CollectionChanged event. It marks its
 * dictionary stale when that collection changes or a different collection arrives, and rebuilds it
 * lazily on the next Convert call. Conversion back is not supported.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using static VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet;

namespace VisualGDB.WPF.IntegrationTests
{
    public class TimeLabelNumberConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Maps label numbers to the steps that create them; if two steps share a number, the later
        /// step overwrites the earlier one.
        /// </summary>
        Dictionary<int,EmbeddedIntegrationTest.TestStep.CreateTimeLabel> _Dict=new Dictionary<int, EmbeddedIntegrationTest.TestStep.CreateTimeLabel>();

        ObservableCollection<EmbeddedIntegrationTest.TestStep> _Steps;
        bool _RebuildPending;
        void ProvideDictionary(EmbeddedIntegrationTest test)
        {
            // A different collection, including null, moves the handler off the old collection so
            // that edits there no longer mark this converter stale.
            if(test?.Steps != _Steps)
            {
                _RebuildPending = true;

                if (_Steps != null)
                    _Steps.CollectionChanged -= _Steps_CollectionChanged;

                _Steps = test?.Steps;

                if(_Steps != null)
                    _Steps.CollectionChanged += _Steps_CollectionChanged;
            }

            // If the collection is the same and has not been edited, the cached dictionary is
            // reused.
            if (!_RebuildPending)
                return;

            _Dict.Clear();
            foreach(var e in _Steps.OfType<EmbeddedIntegrationTest.TestStep.CreateTimeLabel>())
                _Dict[e.LabelNumber] = e;

            _RebuildPending = false;
        }

        private void _Steps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This only sets a flag, so a burst of edits costs a single rebuild at the next
            // Convert call.
            _RebuildPending = true;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] is the number and values[1] is the test; any other shape gives null.
            if (values == null || values.Length != 2)
                return null;
            int? stepNo = values[0] as int?;
            var test = values[1] as EmbeddedIntegrationTest;
            if (test == null)
                return null;

            ProvideDictionary(test);

            // -1 is shown as fixed text rather than looked up.
            if (stepNo == -1)
                return "(previous event)";

            string result = null;
            if (stepNo.HasValue)
                result = _Dict.GetOrDefault(stepNo.Value)?.LabelName;

            // An unknown or missing number falls back to "#" plus the number, so 7 gives "#7" and
            // null gives "#".
            if (result == null)
                result = "#" + stepNo;

            return result;
        }

        /// <summary>
        /// Binding is one-way only.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BreakpointNumberConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Breakpoint numbers map to the request of the step that creates them, and later
        /// duplicates win.
        /// </summary>
        Dictionary<int,EmbeddedIntegrationTest.BreakpointRequest> _Dict=new Dictionary<int, EmbeddedIntegrationTest.BreakpointRequest>();

        ObservableCollection<EmbeddedIntegrationTest.TestStep> _Steps;
        bool _RebuildPending;
        void ProvideDictionary(EmbeddedIntegrationTest test)
        {
            if(test?.Steps != _Steps)
            {
                _RebuildPending = true;

                if (_Steps != null)
                    _Steps.CollectionChanged -= _Steps_CollectionChanged;

                _Steps = test?.Steps;

                if(_Steps != null)
                    _Steps.CollectionChanged += _Steps_CollectionChanged;
            }

            if (!_RebuildPending)
                return;

            _Dict.Clear();
            foreach(var e in _Steps.OfType<EmbeddedIntegrationTest.TestStep.CreateBreakpoint>())
                _Dict[e.BreakpointNumber] = e.BreakpointRequest;

            _RebuildPending = false;
        }

        private void _Steps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _RebuildPending = true;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length != 2)
                return null;
            int? stepNo = values[0] as int?;
            var test = values[1] as EmbeddedIntegrationTest;
            if (test == null)
                return null;

            ProvideDictionary(test);

            string result = null;
            if (stepNo.HasValue)
                result = _Dict.GetOrDefault(stepNo.Value)?.ToString();

            // For example, a known 3 gives "3 (" plus the request text plus ")", an unknown 3
            // gives "3", and null gives "(none)".
            string start = values[0]?.ToString() ?? "(none)";
            if (result != null)
                start = start + " (" + result + ")";

            return start;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
