/*
 * Defines the per-row model of the real-time watch view and the record types it shares with data
 * sources. RealTimeWatchItem holds the edited expression text, the row height, a pause flag and
 * the data provider, and raises PropertyChanged for each so bindings refresh. It copies its own
 * Paused value onto any provider assigned to it, so the flag survives a provider being replaced. A
 * ParseErrorPseudoDataProvider carries an expression together with an exception; when assigned as
 * Data, it surfaces that exception's message as ErrorMessage. Escape handling lets ConsumeEscape
 * subscribers act first, then ends any edit in progress.
 */
using System;
using System.ComponentModel;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// An interval whose End is computed from Start and Length rather than stored, so changing
    /// Length moves End.
    /// </summary>
    public struct ResourceOccupancyRecord
    {
        public ulong Start;
        public ulong Length;
        public ulong End { get { return Start + Length; } }
        public string Tag;
    }

    public class RealtimeDataSourceType
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A provider that is its own data source, with an empty 0..0 time range, no empty-message
    /// placeholder, and no-op discard and dispose.
    /// </summary>
    public class ParseErrorPseudoDataProvider : IRealtimeDataProvider
    {
        public bool IsError { get; } = true;
        private Exception _Error;
        public ParseErrorPseudoDataProvider(string expr, Exception error)
        {
            OriginalExpression = expr;
            _Error = error;
        }

        public string ErrorString { get { return _Error.Message; } }

        public string OriginalExpression { get; private set; }

        public bool Paused { get; set; }

        public IRealTimeWatchDataSource SelectedDataSource
        {
            get { return this; }
        }

        public int SelectedSourceIndex
        {
            get { return 0; }
            set { }
        }

        public RealtimeDataSourceType[] SupportedSources
        {
            get
            {
                return new RealtimeDataSourceType[] { new RealtimeDataSourceType() { Name = "" } };
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler DataUpdated;

        public ulong MinTime
        {
            get { return 0; }
        }

        public ulong MaxTime
        {
            get { return 0; }
        }

        public string EmptyMessage
        {
            get { return null; }
        }

        public void DiscardCollectedData()
        {
        }

        public void Dispose()
        {
        }
    }

    public class RealTimeWatchItem : INotifyPropertyChanged
    {
        public DynamicRealTimeWatchPreset RelatedDynamicPreset;

        private bool _IsEditing;
        private string _Text;
        private double _ConfiguredHeight;
        private IRealtimeDataProvider _Data;
        private bool _Paused;

        public RealtimeWatchRequest OriginalRequest;

        /// <summary>
        /// Reset to Key.None whenever IsEditing is set to true, so after an edit it holds the key
        /// that ended that edit.
        /// </summary>
        public System.Windows.Input.Key LastEditEndKey { get; private set; }

        /// <summary>
        /// Shared by all items; DemangledText tolerates this being null.
        /// </summary>
        private static NameDemangler Demangler = NameDemangler.Create();

        public bool IsEditing
        {
            get
            {
                return _IsEditing;
            }
            set
            {
                _IsEditing = value;
                if (value)
                    LastEditEndKey = System.Windows.Input.Key.None;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEditing"));
            }
        }

        /// <summary>
        /// Key, then text, then the editing flag are set in that order, so handlers reacting to
        /// IsEditing turning false already see the final key and text.
        /// </summary>
        public void EndEdit(System.Windows.Input.Key key, string finalText)
        {
            LastEditEndKey = key;
            Text = finalText;
            IsEditing = false;
        }

        public string Text
        {
            get
            {
                return _Text;
            }
            set
            {
                _Text = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Text"));
                // DemangledText depends on Text, so both are announced together.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DemangledText"));
            }
        }

        public string DemangledText
        {
            get
            {
                try
                {
                    // Only text starting with "_Z", the Itanium C++ mangling prefix, is passed to
                    // the demangler. Any exception, or a null result, falls back to the raw text;
                    // for example, "main" is returned unchanged.
                    if (_Text?.StartsWith("_Z") ?? false)
                        return Demangler?.Demangle(_Text) ?? _Text; 
                }
                catch
                {
                }
                return _Text;
            }
        }

        public double ConfiguredHeight
        {
            get
            {
                return _ConfiguredHeight;
            }
            set
            {
                _ConfiguredHeight = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ConfiguredHeight"));
            }
        }

        public IRealtimeDataProvider Data
        {
            get
            {
                return _Data;
            }
            set
            {
                _Data = value;
                // Pushes the item's pause state onto the new provider; ErrorMessage is announced
                // too because it is derived from Data.
                if (value != null)
                    value.Paused = _Paused;                
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Data"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ErrorMessage"));
            }
        }


        /// <summary>
        /// Null unless the provider is a ParseErrorPseudoDataProvider.
        /// </summary>
        public string ErrorMessage { get { return (Data as ParseErrorPseudoDataProvider)?.ErrorString; } }


        public bool Paused
        {
            get { return _Paused; }
            set {
                _Paused = value;
                // Forwarded to the current provider so the item and its provider agree.
                if (Data != null)
                    Data.Paused = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Paused"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Event type declaration.
        /// </summary>
        public class ConsumeEscapeEventArgs : EventArgs
        {
            public bool Consumed;
        }

        public event EventHandler<ConsumeEscapeEventArgs> ConsumeEscape;

        /// <summary>
        /// Every subscriber is invoked, and any of them may set Consumed. If none does, an open
        /// edit is ended with Key.Escape, keeping the current Text. Returns false only when nothing
        /// consumed the key and no edit was open.
        /// </summary>
        public bool TryConsumeEscape()
        {
            ConsumeEscapeEventArgs args = new ConsumeEscapeEventArgs();
            ConsumeEscape?.Invoke(this, args);
            if (args.Consumed)
                return true;
            else if (IsEditing)
                EndEdit(System.Windows.Input.Key.Escape, Text);
            else
                return false;

            return true;
        }
    }


}
