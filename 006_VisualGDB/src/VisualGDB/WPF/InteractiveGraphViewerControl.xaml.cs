/*
 * Hosts a WinForms graph viewer in a WPF control and plots the columns of CSV text on it.
 * ControllerImpl is the view model: most display options forward to the viewer, while the time
 * settings are stored here and used when X labels are formatted. LoadCSVFile stores the lines and
 * calls RebuildGraphs, which makes one GraphData per column, fills it from each row, and adds it
 * to the viewer with the next color. Changing FirstColumnIsTime re-parses the same lines. Each
 * point keeps its cell text, time label and line, so viewer lookups can show values as written.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Windows.Media;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using MeldeTia.Tools;

namespace VisualGDB.WPF
{
    internal partial class InteractiveGraphViewerControl : System.Windows.Controls.UserControl
    {
        public InteractiveGraphViewerControl()
        {
            // The controller is created before InitializeComponent. Its viewer can only be
            // attached afterwards, because winformsHost exists only once the component is
            // initialized.
            Controller = new ControllerImpl();

            InitializeComponent();

            winformsHost.Child = Controller.Viewer;
        }

        public ControllerImpl Controller { get; }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            MessageDialogs.TryInvoke(Controller.ZoomOut, false);
        }
        
        public class ControllerImpl : NotifyPropertyChangedImpl, IViewModelHost
        {
            /// <summary>
            /// Reset at each rebuild so that graph colors restart from the start of the configured
            /// list.
            /// </summary>
            readonly VisualGDBSettings.ColorProvider _GraphColorProvider = new VisualGDBSettings.ColorProvider();

            private bool _CanZoomOut;

            public bool CanZoomOut
            {
                get => _CanZoomOut;
                // Raises PropertyChanged on every set, even when the value is unchanged.
                set
                {
                    _CanZoomOut = value;
                    OnPropertyChanged(nameof(CanZoomOut));
                }
            }

            private bool _FirstColumnIsTime = true;
            
            public bool FirstColumnIsTime
            {
                get => _FirstColumnIsTime;
                set
                {
                    // Rebuilds at once. If no CSV has been loaded yet, RebuildGraphs throws "The
                    // CSV file contains no columns".
                    _FirstColumnIsTime = value;
                    OnPropertyChanged(nameof(FirstColumnIsTime));
                    RebuildGraphs();
                }
            }

            /// <summary>
            /// This option and the three after it keep no state here; they read and write the
            /// viewer directly.
            /// </summary>
            public bool AlwaysShowZero
            {
                get => Viewer.AlwaysShowZero;
                set
                {
                    Viewer.AlwaysShowZero = value;
                    OnPropertyChanged(nameof(AlwaysShowZero));
                }
            }

            public bool ScaleIndependently
            {
                get => Viewer.ScaleIndependently;
                set
                {
                    Viewer.ScaleIndependently = value;
                    OnPropertyChanged(nameof(ScaleIndependently));
                }
            }

            public bool ShowGraphsInSeparateBands
            {
                get => Viewer.ShowGraphsInSeparateBands;
                set
                {
                    Viewer.ShowGraphsInSeparateBands = value;
                    OnPropertyChanged(nameof(ShowGraphsInSeparateBands));
                }
            }

            public bool ShowLegend
            {
                get => Viewer.ShowLegend;
                set
                {
                    Viewer.ShowLegend = value;
                    OnPropertyChanged(nameof(ShowLegend));
                }
            }

            private double _TimeMultiplier = 1;
            private string _TimeMultiplierAsEntered;

            /// <summary>
            /// Keeps the text as typed so that invalid input stays visible. Only text that parses
            /// with the current culture changes the multiplier. For example, entering "abc" leaves
            /// the previous multiplier in use while the getter returns "abc".
            /// </summary>
            public string TimeMultiplier
            {
                get => _TimeMultiplierAsEntered ?? _TimeMultiplier.ToString();
                set
                {
                    _TimeMultiplierAsEntered = value;
                    if (double.TryParse(value, out var num))
                    {
                        _TimeMultiplier = num;
                        Viewer.InvalidateGridStep();
                    }
                    OnPropertyChanged(nameof(TimeMultiplier));
                }
            }

            /// <summary>
            /// Offers 0 to 11 decimal places for the TimeDecimals choice.
            /// </summary>
            public int[] DecimalsOptions { get; } = Enumerable.Range(0, 12).ToArray();

            private int _TimeDecimals = 0;

            public int TimeDecimals
            {
                get => _TimeDecimals;
                set
                {
                    _TimeDecimals = value;
                    OnPropertyChanged(nameof(TimeDecimals));
                    Viewer.InvalidateGridStep();
                }
            }

            private bool _ShowTimeAsMinutesAndSeconds = true;

            public bool ShowTimeAsMinutesAndSeconds
            {
                get => _ShowTimeAsMinutesAndSeconds;
                set
                {
                    _ShowTimeAsMinutesAndSeconds = value;
                    OnPropertyChanged(nameof(ShowTimeAsMinutesAndSeconds));
                    Viewer.InvalidateGridStep();
                }
            }

            public ICheckableFunction[] RangeFunctions => Viewer.RangeFunctions;

            public readonly InteractiveGraphViewer Viewer;
            public ControllerImpl()
            {
                // The viewer is given this controller as its view model host.
                Viewer = new InteractiveGraphViewer(this)
                {
                    ShowLegend = true
                };
                Viewer.FormatXValue += interactiveGraphViewer1_FormatXValue;
                Viewer.FormatYValue += interactiveGraphViewer1_FormatYValue;
                System.Windows.Forms.ContextMenu ctx = new System.Windows.Forms.ContextMenu();
                // Zooms to the left and right edges of the viewer's current selection.
                ctx.MenuItems.Add("Zoom into selection").Click += (s, e) => { Viewer.ZoomIntoRange(Viewer.SelectedRange.Left, Viewer.SelectedRange.Right); };
                Viewer.ContextMenu = ctx;
            }

            public void ZoomOut()
            {
                Viewer.ZoomOut();
            }

            /// <summary>
            /// Null until LoadCSVFile is called; RebuildGraphs reads it every time.
            /// </summary>
            string[] _CSVLines;

            /// <summary>
            /// Scales the raw X by the multiplier first. In minutes-and-seconds mode the fraction
            /// is truncated and minutes are not wrapped, so 125 becomes "02:05" and 3700 becomes
            /// "61:40", and TimeDecimals is ignored. Otherwise 0 decimals uses default formatting,
            /// and 3 decimals turns 1.5 into "1.500".
            /// </summary>
            private void interactiveGraphViewer1_FormatXValue(object Sender, double Value, ref string FormattedValue)
            {
                double num = Value * _TimeMultiplier;
                if (ShowTimeAsMinutesAndSeconds)
                {
                    int totalSeconds = (int)num;
                    int minutes = totalSeconds / 60;
                    int seconds = totalSeconds % 60;

                    FormattedValue = string.Format("{0:d2}:{1:d2}", minutes, seconds);
                    return;
                }
                if (this.TimeDecimals == 0)
                {
                    FormattedValue = string.Format("{0}", num);
                    return;
                }
                FormattedValue = string.Format("{0:f" + this.TimeDecimals.ToString() + "}", num);
            }

            private void interactiveGraphViewer1_FormatYValue(object Sender, double Value, ref string FormattedValue)
            {
                // Fixed-point output with the configured precision, read on every call. For
                // example, a precision of 2 turns 3.14159 into "3.14".
                string format = "{0:f" + HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.Precision.ToString() + "}";
                FormattedValue = string.Format(format, Value);
            }
            public void LoadCSVFile(string[] lines)
            {
                _CSVLines = lines;
                RebuildGraphs();
            }

            /// <summary>
            /// One CSV column. RawGraph holds the numeric snapshots that are drawn, and the
            /// dictionary keeps the original text for each X.
            /// </summary>
            class GraphData : InteractiveGraphViewer.IGuidProvider
            {
                internal InteractiveGraphViewer.GraphData DisplayedGraph;
                InteractiveGraphViewerControl.ControllerImpl _Controller;
                public ClockGraph RawGraph = new ClockGraph();
                public GraphData(ControllerImpl controllerImpl, bool firstColumnIsTime, string name)
                {
                    this._Controller = controllerImpl;
                    HasMeaningfulTimes = firstColumnIsTime;
                    Name = name;
                }

                /// <summary>
                /// Keyed by X. A later row with the same X replaces the stored text for that X.
                /// </summary>
                System.Collections.Generic.Dictionary<double, RawValue> _OriginalValuesAsWritten = new Dictionary<double, RawValue>();

                struct RawValue
                {
                    public readonly string OriginalText;
                    public readonly string TimeText;
                    public readonly int OriginalLine;
                    public readonly double Value;

                    public RawValue(string originalText, string timeText, int originalLine, double value)
                    {
                        OriginalText = originalText;
                        OriginalLine = originalLine;
                        Value = value;
                        TimeText = timeText;
                    }
                }


                public bool HasMeaningfulTimes { get; }
                public string Name { get; }

                /// <summary>
                /// Scans every entry and includes both bounds. Results come in the dictionary's
                /// enumeration order and are not sorted by X.
                /// </summary>
                public object[] GetValues(double left, double right)
                {
                    List<object> result = new List<object>();
                    foreach(var kvp in _OriginalValuesAsWritten)
                    {
                        if (kvp.Key >= left && kvp.Key <= right)
                            result.Add(kvp.Value.Value);
                    }
                    return result.ToArray();
                }

                /// <summary>
                /// Needs an exact key match, so an X that falls between stored points returns null.
                /// </summary>
                public XValueWrapper LookupValue(double x)
                {
                    if (_OriginalValuesAsWritten.TryGetValue(x, out var val))
                        return new ValueWrapper(_Controller, x, val);
                    return null;
                }

                private class ValueWrapper : XValueWrapper
                {
                    RawValue _V;
                    double _Seconds;
                    public ValueWrapper(ControllerImpl controller, double time, RawValue v)
                    {
                        _V = v;
                        // Scaled with the multiplier in force when the wrapper is built; later
                        // multiplier changes do not affect it.
                        _Seconds = controller._TimeMultiplier * time;
                        TimeLabel = v.TimeText;
                    }

                    public object AsNumber => _V.Value;

                    public string TimeLabel { get; }

                    /// <summary>
                    /// For example, points at 2.5 and 1.0 with a multiplier of 1 give 1500 ms. The
                    /// result is NaN when the other value is not from this class.
                    /// </summary>
                    public double MillisecondsElapsedFrom(XValueWrapper val)
                    {
                        if (val is ValueWrapper v2)
                            return (_Seconds - v2._Seconds) * 1000;
                        return double.NaN;
                    }
                    public override String ToString()
                    {
                        // Returns the cell text as it appeared in the CSV, not the parsed number.
                        return _V.OriginalText;
                    }
                }

                internal void Display(InteractiveGraphViewer viewer, System.Drawing.Color adjustedColor)
                {
                    const int defaultLineWidth = 2;
                    // Draws with a line width of 2. The back-reference lets the viewer's graph
                    // lead back to this object.
                    DisplayedGraph = viewer.AddGraph(RawGraph, adjustedColor, defaultLineWidth, Name);
                    DisplayedGraph.OriginalGraphAssociatedObject = this;
                }

                public void AddPoint(double time, string timeText, int originalLine, string originalText)
                {
                    // Cells that do not parse, such as empty cells or text, are skipped, so a
                    // column can have gaps.
                    if (!double.TryParse(originalText, out var val))
                        return;

                    RawGraph.AddSnapshot(time, val);
                    _OriginalValuesAsWritten[time] = new RawValue(originalText, timeText, originalLine, val);
                }
            }

            private void RebuildGraphs()
            {
                _GraphColorProvider.Reset();
                // The color list is re-read from settings on every rebuild, so settings changes
                // apply at the next rebuild.
                _GraphColorProvider.Colors = VisualGDBSettings.ParseColorList(HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.DefaultColors).ToList();
                Viewer.ClearGraphs();
                
                char csvDelimiter = ',';
                // Throws when no CSV is loaded or it has no lines. Header names are neither
                // trimmed nor unquoted; the split is on commas only.
                var header = _CSVLines?.TryGet(0)?.Split(csvDelimiter);
                if (header == null || header.Length == 0)
                    throw new Exception("The CSV file contains no columns");

                //If the first column is time, it is not graphed. Otherwise the first column is also graphed.
                int columnOffset = FirstColumnIsTime ? 1 : 0;
                // Makes one GraphData per header column after the time column, in header order.
                var graphDatas = header.Skip(columnOffset).ArraySelect(c => new GraphData(this, FirstColumnIsTime, c));


                for(int iLine = 1; iLine < _CSVLines.Length; iLine++)
                {
                    string[] tokens = _CSVLines[iLine].Split(csvDelimiter);

                    if (FirstColumnIsTime)
                    {
                        if (tokens.Length < 1)
                            continue;
                        // A numeric time is used as is; otherwise a TimeSpan such as "00:01:30" is
                        // used in seconds (90), and rows with neither form are skipped.
                        if (!double.TryParse(tokens[0].Trim(), out var time))
                        {
                            if (!TimeSpan.TryParse(tokens[0].Trim(), out var ts))
                                continue;
                            time = ts.TotalSeconds;
                        }

                        const string linePrefix = "line ";

                        for (int i = 1; i < tokens.Length; i++)
                            graphDatas.TryGet(i - 1)?.AddPoint(time, string.Format("{0} ({1}{2})", tokens[0], linePrefix, iLine + 1), iLine, tokens[i].Trim());
                    }
                    else
                    {
                        for (int i = 0; i < tokens.Length; i++)
                            graphDatas.TryGet(i)?.AddPoint(iLine - 1, string.Format("(line {0})", iLine + 1), iLine, tokens[i].Trim());
                    }
                }

                for (int i = 0; i < graphDatas.Length; i++)
                {
                    // Colors are taken in column order and lightened before display.
                    System.Drawing.Color color = Viewer.LightenColor(_GraphColorProvider.Next());
                    graphDatas[i].Display(Viewer, color);
                }
            }
        }
    }
}
