/*
 * Shows a microcontroller's peripheral registers, and optionally its CPU registers, as an editable
 * tree in a WPF tool window, and keeps their values current while a debug session runs. The nested
 * ControllerImpl holds all state: it builds nodes from the session's register definition, stores
 * per-node favorite, live and recent flags in the project preferences, and decides when values are
 * read. Reads are collected in a PendingQueryQueue and run on a background thread, started by a
 * dispatcher timer, by selection, by format changes or by target stop and resume events. Register
 * nodes cache the last value they read, and SubRegister nodes derive bit fields from their parent
 * register. The outer control only passes UI events and visibility changes to the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Threading;
using System.ComponentModel;
using Dravidor;
using BSPEngine;
using System.Diagnostics;
using VelmeNex.WPF.Basics;
using VisualGDB.Common_GUI;
using MeldeTia.Tools;
using GalleRio.GUI;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDBExpressions;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;
using System.CodeDom;
using System.Management;

using ObraVik.Add_In.Tool_Windows.WPF.HardwareRegisters;

namespace VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters
{
    /// <summary>
    /// Interaction logic for HardwareRegistersToolControl.xaml
    /// </summary>
    public partial class HardwareRegistersToolControl : UserControl, IWpfToolWindow
    {
        /// <summary>
        /// Created with the control and bound by the XAML; every handler below forwards to this
        /// single instance.
        /// </summary>
        public ControllerImpl Controller { get; } = new ControllerImpl();

        public HardwareRegistersToolControl()
        {
            // InitializeComponent must run first so that Resources holds the XAML-defined
            // dictionary; Initialize creates the FilterController only when ControlResources is
            // non-null.
            InitializeComponent();
            Controller.ControlResources = Resources;
        }

        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        /// <summary>
        /// Built anew on each read from the control's current font properties, so it follows later
        /// font changes.
        /// </summary>
        public System.Windows.Media.Typeface Typeface => new System.Windows.Media.Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

        /// <summary>
        /// Turns user-typed text into a raw 64-bit value. A lowercase "0x", "0b" or "-" prefix
        /// overrides the configured format, and the combined decimal/hex format falls back to
        /// reading the leading decimal token. Invalid text throws from Parse, so callers such as
        /// StringValue's setter catch and report the exception.
        /// </summary>
        public static ulong ParseValueFromUser(string value, VisualGDBSettings.EmbeddedSettings.NumberFormat valueFormat)
        {
            ulong tmp = 0;

            // Plain digits under the combined format are read as unsigned decimal, e.g. "42" gives
            // 42; the "0x" test keeps "0x10" out of this branch so that it reaches the hex case.
            if (!value.StartsWith("0x") && valueFormat == VisualGDBSettings.EmbeddedSettings.NumberFormat.DecimalAndHexadecimal && ulong.TryParse(value, out tmp))
            {
                valueFormat = VisualGDBSettings.EmbeddedSettings.NumberFormat.UnsignedDecimal;
            }
            else if (value.StartsWith("0x"))
            {
                // A hex prefix wins over any configured format: with UnsignedDecimal selected,
                // "0x1F" is still parsed as hex 1F = 31. Only the lowercase "0x" and "0b" prefixes
                // are recognised.
                value = value.Substring(2);
                valueFormat = VisualGDBSettings.EmbeddedSettings.NumberFormat.Hexadecimal;
            }
            else if (value.StartsWith("0b"))
            {
                value = value.Substring(2);
                valueFormat = VisualGDBSettings.EmbeddedSettings.NumberFormat.Binary;
            }
            else if (value.StartsWith("-"))
            {
                // A minus sign forces signed parsing even when the setting is hexadecimal or
                // binary.
                valueFormat = VisualGDBSettings.EmbeddedSettings.NumberFormat.SignedDecimal;
            }


            // valueFormat now holds either the caller's format or the one chosen from the prefix;
            // the value text no longer contains the prefix.
            switch (valueFormat)
            {
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.Binary:
                    return BitFieldHelper.ParseBinary(value);
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.SignedDecimal:
                    // The two's-complement bits are kept: "-5" becomes 0xFFFFFFFFFFFFFFFB, and the
                    // caller masks the result to the register width.
                    return unchecked((ulong)long.Parse(value));
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.UnsignedDecimal:
                    return unchecked(ulong.Parse(value));
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.Octal:
                    return BitFieldHelper.ParseOctal(value);
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.Hexadecimal:
                    return BitFieldHelper.ParseHex(value);
                default:
                    {
                        // Handles the combined format when the text is not plain digits, such as
                        // "42 (0x2a)" copied from the display: only the part before the first
                        // space is parsed, giving 42.
                        var idx = value.IndexOf(' ');
                        if (idx != -1)
                            value = value.Substring(0, idx);
                        return unchecked(ulong.Parse(value));
                    }
            }
        }

        /// <summary>
        /// Bit fields are always shown in binary, whatever the number format. When the width is a
        /// multiple of 4, a hex form padded to width/4 digits is appended, e.g. an 8-bit field
        /// holding 0x5A gets " (0x5a)". A 3-bit field shows binary only.
        /// </summary>
        public static string FormatSubRegisterValue(ulong value, int sizeInBits)
        {
            if (sizeInBits % 4 == 0)
                return string.Format("{0} (0x{1:x" + (sizeInBits / 4) + "})", BitFieldHelper.FormatBinary(value, 0, sizeInBits), value);
            else
                return BitFieldHelper.FormatBinary(value, 0, sizeInBits);
        }

        private static string InsertGroupSeparator(string value, int radix)
        {
            // The separator comes from the global debug settings, so all register values share the
            // grouping used elsewhere in the debugger views.
            return ExpressionValue.InsertGroupSeparator(value, radix, HostHelpers.AppServices.AppSettings.Common.Debug.ValueGroupSeparator);
        }

        /// <summary>
        /// Produces the main value text of a register in the chosen number format, using sizeInBits
        /// for digit count and sign. The default case, which covers the combined decimal/hex
        /// setting, shows decimal followed by the hex form in parentheses.
        /// </summary>
        public static string FormatRegisterValue(ulong value, VisualGDBSettings.EmbeddedSettings.NumberFormat format, int sizeInBits)
        {
            switch (format)
            {
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.Hexadecimal:
                    return InsertGroupSeparator(BitFieldHelper.FormatAsStandaloneHex(value, 0, sizeInBits, true), 16);
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.SignedDecimal:
                    // Narrow signed registers need sign extension from their top bit: for an 8-bit
                    // value 0xF0, bit 7 is set, so the bits above 8 are filled with ones and the
                    // text is "-16" rather than "240".
                    long tmp = unchecked((long)value);
                    // A 64-bit value is skipped here because the unchecked cast already makes its
                    // top bit the sign.
                    if (sizeInBits < 64 && (tmp & (1L << (sizeInBits - 1))) != 0)
                        tmp |= ~((1L << (sizeInBits)) - 1);
                    return InsertGroupSeparator(tmp.ToString(), 10);
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.UnsignedDecimal:
                    return InsertGroupSeparator(value.ToString(), 10);
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.Octal:
                    return InsertGroupSeparator(BitFieldHelper.FormatOctal(value, 0, sizeInBits), 8);
                case VisualGDBSettings.EmbeddedSettings.NumberFormat.Binary:
                    return InsertGroupSeparator(BitFieldHelper.FormatBinary(value, 0, sizeInBits), 2);
                default:
                    return string.Format("{0} ({1})", InsertGroupSeparator(value.ToString(), 10), InsertGroupSeparator(BitFieldHelper.FormatAsStandaloneHex(value, 0, sizeInBits, true), 16));
            }
        }

        /// <summary>
        /// Holds all view state and logic for the tool window and acts as the selection host of the
        /// InputNodeTree. It must be given a session through Initialize before it shows registers,
        /// and Disable detaches it again. Most members must run on the dispatcher thread captured
        /// at construction; background threads only do register reads and hand results back through
        /// the dispatcher.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost
        {
            public InputNodeTree TreeController { get; }

            VisualGDBSettings _SettingsObject;

            readonly System.Windows.Threading.DispatcherTimer _RefreshTimer;
            bool _ControlIsVisible;

            RegisterCatalog _MCUDefinition;
            protected IRegisterWatcher RegisterAccessor;
            ProjectContext4.LazyInstance _PreferencesWrapper;
            EmbeddedDebugSubsystemPreferences _Preferences;
            bool _ManualRefreshInProgress;
            DateTime _LastRefreshCompletionTime;
            DateTime _LastStopTime;
            CPURegistersNode _RegistersNode;
            /// <summary>
            /// In milliseconds; timer ticks within this time after a stop event are skipped, so the
            /// stop handler can refresh the visible nodes first.
            /// </summary>
            const int RegisterUpdateDelayAfterStop = 500;
            DebugSession _Wrapper;
            /// <summary>
            /// Written by a background thread in RecreateCPURegistersNode and read on the
            /// dispatcher when the CPU child nodes are built.
            /// </summary>
            SymbolEntry2[] _LastKnownCPURegisters;

            /// <summary>
            /// Shared by every register node, including the synthetic CPU register nodes, so all
            /// reads are batched through one worker at a time.
            /// </summary>
            readonly PendingQueryQueue _PendingQueue = new PendingQueryQueue();

            public ControllerImpl()
            {
                TreeController = new InputNodeTree(this);
                _SettingsObject = HostHelpers.AppServices.AppSettings;
                // Ticks every 200 ms on the dispatcher of the creating thread; it stays disabled
                // until ControlIsVisible turns it on.
                _RefreshTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(200), System.Windows.Threading.DispatcherPriority.Normal, RefreshTimer_Tick, System.Windows.Threading.Dispatcher.CurrentDispatcher);
                _RefreshTimer.IsEnabled = false;
            }

            public bool ControlIsVisible
            {
                get { return _ControlIsVisible; }
                set
                {
                    _ControlIsVisible = value;
                    // Hiding the window stops the timer, so no background reads are started while
                    // it is not visible.
                    _RefreshTimer.IsEnabled = _ControlIsVisible;
                }
            }

            FilterControllerImpl _FilterController;

            public FilterControllerImpl FilterController
            {
                get => _FilterController;
                private set
                {
                    _FilterController = value;
                    OnPropertyChanged(nameof(FilterController));
                }
            }

            public enum StateEnum
            {
                Inactive,
                Empty,
                HasRegisters,
            }

            StateEnum _State;

            public StateEnum State
            {
                get => _State;
                set
                {
                    _State = value;
                    OnPropertyChanged(nameof(State));
                }
            }


            GridNode _SelectedNode;

            public GridNode SelectedNode
            {
                get => _SelectedNode;
                set
                {
                    // The old node's ValueUpdated handler is removed before switching so that only
                    // the current selection drives the SelectedNodeValue, SelectedNodeSize and
                    // StatusLine notifications.
                    if (_SelectedNode is NodeBase oldNode)
                        oldNode.ValueUpdated -= Nb_ValueUpdated;
                    var needsUpdate = _SelectedNode != value;
                    _SelectedNode = value;
                    OnPropertyChanged(nameof(SelectedNode));
                    OnPropertyChanged(nameof(SelectionHasGDBExpression));
                    OnPropertyChanged(nameof(SelectedRegister));
                    OnPropertyChanged(nameof(SelectedRegisterHasSubregisters));
                    OnPropertyChanged(nameof(SelectedRegisterName));
                    OnPropertyChanged(nameof(HasSelectedRegisterOrSubregister));
                    OnPropertyChanged(nameof(StatusLine));
                    // Raises the value-related notifications at once, so bindings show the new
                    // node's value without waiting for its next update event.
                    Nb_ValueUpdated(null, null);
                    if (value is NodeBase nb)
                    {
                        nb.ValueUpdated += Nb_ValueUpdated;
                        // Selecting a node counts as using it: this records a "recent" timestamp
                        // in the preferences and sets the node's IsRecent flag.
                        OnNodeFlagsChanged(nb, null, null, true);
                        // Only a newly selected node with no current value is read here, and only
                        // when auto-refresh is off; with auto-refresh on, its implicit
                        // QueueIfOutdated fetch mode and the timer handle the read.
                        if (needsUpdate && (nb.State == ValueState.Unavailable || nb.State == ValueState.Expired))
                        {
                            if (!AutoRefresh)
                                nb.TryGetValue(NodeBase.ValueFetchMode.FetchImmediately);
                        }
                    }
                }
            }

            private void Nb_ValueUpdated(object sender, EventArgs e)
            {
                OnPropertyChanged(nameof(SelectedNodeValue));
                OnPropertyChanged(nameof(SelectedNodeSize));
                OnPropertyChanged(nameof(StatusLine));
            }

            public bool SelectionHasGDBExpression => SelectedRegister?.GDBExpression != null;

            public ulong SelectedNodeValue
            {
                // Gives 0 when nothing is selected, when the selection is not a NodeBase, or when
                // its value is Unavailable, since RawValue is null in that case.
                get => (SelectedNode as NodeBase)?.RawValue ?? 0;
                set
                {
                    if (SelectedNode is NodeBase nb)
                        nb.RawValue = value;
                }
            }

            public int SelectedNodeSize => (SelectedNode as NodeBase)?.SizeInBits ?? 0;

            public bool AutoRefresh
            {
                get
                {
                    // Setting-backed property: the value lives in the global settings object and
                    // each change is saved right away, so it persists across sessions and windows.
                    return _SettingsObject.Embedded.HardwareRegisters.AutoRefreshValues;
                }
                set
                {
                    if (AutoRefresh == value)
                        return;

                    _SettingsObject.Embedded.HardwareRegisters.AutoRefreshValues = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(AutoRefresh));
                }
            }

            public bool ShowCPURegisters
            {
                get => _SettingsObject.Embedded.HardwareRegisters.ShowCPURegisters;
                set
                {
                    if (ShowCPURegisters == value)
                        return;
                    _SettingsObject.Embedded.HardwareRegisters.ShowCPURegisters = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(ShowCPURegisters));
                    // Toggling the option either starts a background fetch that inserts the CPU
                    // node or removes the existing node from the tree.
                    RecreateCPURegistersNode();
                }
            }

            public VisualGDBSettings.EmbeddedSettings.NumberFormat ValueFormat
            {
                get
                {
                    return _SettingsObject.Embedded.HardwareRegisters.ValueNumberFormat;
                }
                set
                {
                    if (value == ValueFormat)
                        return;
                    _SettingsObject.Embedded.HardwareRegisters.ValueNumberFormat = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(ValueFormat));
                    // Visible nodes are queued for reading and raise their update events, so
                    // displayed values and change deltas are reformatted in the new format.
                    RefreshVisibleNodes();
                }
            }

            public VisualGDBSettings.EmbeddedSettings.DetailedView DetailedViewMode
            {
                get => _SettingsObject.Embedded.HardwareRegisters.DetailedViewMode;
                set
                {
                    if (value == DetailedViewMode)
                        return;
                    _SettingsObject.Embedded.HardwareRegisters.DetailedViewMode = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(DetailedViewMode));
                    OnPropertyChanged(nameof(ShowRegisterScheme));
                    OnPropertyChanged(nameof(ShowMultipleRegisterValues));
                    OnPropertyChanged(nameof(StatusLine));
                    // Switching views discards an absolute detail row height and returns the row
                    // to Auto sizing for the new detail content.
                    if (DetailRowHeight.IsAbsolute)
                        DetailRowHeight = GridLength.Auto;

                }
            }

            public bool ShowRegisterScheme
            {
                get => DetailedViewMode == VisualGDBSettings.EmbeddedSettings.DetailedView.ShowRegisterScheme; set
                {
                    if (value == ShowRegisterScheme)
                        return;
                    // Clearing the flag only has an effect while this mode is active (the early
                    // return handles the other case), and it then selects NoDetails; setting it
                    // replaces any other detail mode.
                    if (value)
                        DetailedViewMode = VisualGDBSettings.EmbeddedSettings.DetailedView.ShowRegisterScheme;
                    else
                        DetailedViewMode = VisualGDBSettings.EmbeddedSettings.DetailedView.NoDetails;
                }
            }

            public bool ShowMultipleRegisterValues
            {
                get => DetailedViewMode == VisualGDBSettings.EmbeddedSettings.DetailedView.ShowMultipleRegisterValues; set
                {
                    if (value == ShowMultipleRegisterValues)
                        return;
                    if (value)
                        DetailedViewMode = VisualGDBSettings.EmbeddedSettings.DetailedView.ShowMultipleRegisterValues;
                    else
                        DetailedViewMode = VisualGDBSettings.EmbeddedSettings.DetailedView.NoDetails;
                }
            }

            public enum StatusMessgeIcon
            {
                Tip,
                Warning,
                Progress,
                Done,
                Live,
            }

            public class StatusMessage
            {
                public StatusMessage(StatusMessgeIcon icon, string text)
                {
                    Icon = icon; Text = text;
                }

                public StatusMessgeIcon Icon { get; }
                public string Text { get; }
                public override string ToString() => Text;
            }

            public bool ShowWidthColumn
            {
                get => _SettingsObject.Embedded.HardwareRegisters.ShowWidthColumn;
                set
                {
                    if (ShowWidthColumn == value)
                        return;
                    _SettingsObject.Embedded.HardwareRegisters.ShowWidthColumn = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(ShowWidthColumn));
                    OnPropertyChanged(nameof(WidthColumnWidth));
                }
            }

            /// <summary>
            /// NaN, the automatic width in WPF, lets the column size to its content, and 0
            /// collapses it.
            /// </summary>
            public double WidthColumnWidth => ShowWidthColumn ? double.NaN : 0;


            public bool ShowAddressColumn
            {
                get => _SettingsObject.Embedded.HardwareRegisters.ShowAddressColumn;
                set
                {
                    if (ShowAddressColumn == value)
                        return;
                    _SettingsObject.Embedded.HardwareRegisters.ShowAddressColumn = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(ShowAddressColumn));
                    OnPropertyChanged(nameof(AddressColumnWidth));
                }
            }

            public double AddressColumnWidth => ShowAddressColumn ? double.NaN : 0;

            string _TypicalAddressForLayout;

            public string TypicalAddressForLayout
            {
                get => _TypicalAddressForLayout;
                set
                {
                    _TypicalAddressForLayout = value;
                    OnPropertyChanged(nameof(TypicalAddressForLayout));
                }
            }


            public bool ShowAccessModeColumn
            {
                get => _SettingsObject.Embedded.HardwareRegisters.ShowAccessModeColumn;
                set
                {
                    if (ShowAccessModeColumn == value)
                        return;
                    _SettingsObject.Embedded.HardwareRegisters.ShowAccessModeColumn = value;
                    _SettingsObject.Save();
                    OnPropertyChanged(nameof(ShowAccessModeColumn));
                    OnPropertyChanged(nameof(AccessModeColumnWidth));
                }
            }

            public double AccessModeColumnWidth => ShowAccessModeColumn ? double.NaN : 0;

            public enum TypeFilterEnum
            {
                All,
                Favorite,
                Live,
                Recent,
            }

            TypeFilterEnum _TypeFilter;

            /// <summary>
            /// The stored value is updated at once, but the tree is filtered later at ContextIdle
            /// priority. Assigning the same value again still reruns the filter, because the setter
            /// has no equality check.
            /// </summary>
            public TypeFilterEnum TypeFilter
            {
                get => _TypeFilter;
                set
                {
                    _TypeFilter = value;
                    OnPropertyChanged(nameof(TypeFilter));

                    //We must delay the filtering until the control has been loaded
                    _Dispatcher.BeginInvoke(new Action<TypeFilterEnum>(DoApplyTypeFilter), System.Windows.Threading.DispatcherPriority.ContextIdle, value);
                }
            }

            private void DoApplyTypeFilter(TypeFilterEnum value)
            {
                try
                {
                    // Flag filters ignore the text filter and keep nodes for which
                    // MatchesFlagFilter holds; choosing All reapplies the text filter instead, so
                    // no flag-based hiding remains.
                    if (value != TypeFilterEnum.All)
                    {
                        using (TreeController.SuspendRowUpdates())
                        {
                            foreach (var v in TreeController.Nodes)
                                GridNode.ApplyAccordingToFilter(v, n => n is NodeWithFavoriteFlag fn && fn.MatchesFlagFilter(value));

                        }
                    }
                    else
                        ApplyFilter();

                }
                catch (Exception ex)
                {
                    // A failed filtering pass is logged instead of thrown, because this runs from
                    // a dispatcher callback with no caller to handle it.
                    Logger.Logger6.LogException(ex, "failed to update hardware register list");
                }
            }



            public bool ExpandAll
            {
                // Stored inverted as CollapseGroupsByDefault, so a true ExpandAll means groups
                // start expanded.
                get => !HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.CollapseGroupsByDefault;
                set
                {
                    HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.CollapseGroupsByDefault = !value;
                    HostHelpers.AppServices.AppSettings.Save();
                    OnPropertyChanged(nameof(ExpandAll));
                    // Applies to top-level nodes only, such as register groups and the CPU node;
                    // register nodes keep their own collapsed state.
                    using (TreeController.SuspendRowUpdates())
                    {
                        foreach (var node in TreeController.Nodes.OfType<GridNode>())
                            node.IsCollapsed = !value;
                    }
                }
            }

            GridLength _DetailRowHeight;

            public GridLength DetailRowHeight
            {
                get => _DetailRowHeight; set
                {
                    _DetailRowHeight = value;
                    OnPropertyChanged(nameof(DetailRowHeight));
                }
            }

            double _LiveModeColumnWidth = double.NaN;

            public double LiveModeColumnWidth
            {
                get => _LiveModeColumnWidth; set
                {
                    _LiveModeColumnWidth = value;
                    OnPropertyChanged(nameof(LiveModeColumnWidth));
                }
            }

            bool _HardwareRegisterValueIsUnsaved;

            public bool HardwareRegisterValueIsUnsaved
            {
                get => _HardwareRegisterValueIsUnsaved; set
                {
                    _HardwareRegisterValueIsUnsaved = value;
                    OnPropertyChanged(nameof(HardwareRegisterValueIsUnsaved));
                    OnPropertyChanged(nameof(StatusLine));
                }
            }

            bool _UpdateInProgress;

            public bool UpdateInProgress
            {
                get => _UpdateInProgress; set
                {
                    _UpdateInProgress = value;
                    OnPropertyChanged(nameof(UpdateInProgress));
                    OnPropertyChanged(nameof(StatusLine));
                }
            }

            StatusMessage _LastUpdateStatus;

            public StatusMessage LastUpdateStatus
            {
                get => _LastUpdateStatus; set
                {
                    _LastUpdateStatus = value;
                    OnPropertyChanged(nameof(LastUpdateStatus));
                    OnPropertyChanged(nameof(StatusLine));
                }
            }

            public StatusMessage StatusLine
            {
                // Messages are chosen by priority: an unsaved edit hint in multi-value mode, then
                // target-running notices, then an in-progress read, then a write that had no
                // effect, and finally the result of the last batch read.
                get
                {
                    if (DetailedViewMode == VisualGDBSettings.EmbeddedSettings.DetailedView.ShowMultipleRegisterValues && HardwareRegisterValueIsUnsaved && SelectedRegister != null)
                        return new StatusMessage(StatusMessgeIcon.Tip, "Press 'Enter' to write the value to the register.");
                    else if (RegisterAccessor?.IsReady == false)
                    {
                        // A locked accessor is one that can still update live-tagged registers
                        // while the target runs; otherwise nothing can be read until the target
                        // stops.
                        if (RegisterAccessor?.IsLocked ?? false)
                            return new StatusMessage(StatusMessgeIcon.Live, "The target is running. Only registers tagged 'Live' will be updated.");
                        else
                            return new StatusMessage(StatusMessgeIcon.Live, "The target is running and does not support background memory reads.");
                    }
                    else if (UpdateInProgress)
                        return new StatusMessage(StatusMessgeIcon.Progress, "Updating register values...");
                    else if ((SelectedNode as NodeBase)?.LastWriteHadNoEffect == true)
                        return new StatusMessage(StatusMessgeIcon.Warning, "Last write to " + SelectedNode?.Text + " had no effect. Check that the register is not read-only and that the peripheral's clock is enabled.");
                    else
                        return LastUpdateStatus;
                }
            }

            public void ClearRecentFlag(NodeWithFavoriteFlag node)
            {
                OnNodeFlagsChanged(node, null, null, isRecent: false);
            }

            /// <summary>
            /// Writes the favorite, live and recent flags of a node into the per-project state
            /// dictionary, keyed by the node's UniqueID. A null argument leaves that flag
            /// unchanged. Nodes with a null UniqueID, such as groups with no name, are not stored.
            /// </summary>
            private void OnNodeFlagsChanged(NodeWithFavoriteFlag node, bool? isFavorite, bool? isLive, bool? isRecent = null)
            {
                // Preferences may not exist yet if Initialize loaded them without creating them;
                // the first flag change creates them here.
                if (_Preferences == null && _PreferencesWrapper != null)
                    _Preferences = _PreferencesWrapper.GetOrCreate(true) as EmbeddedDebugSubsystemPreferences;

                if (_Preferences?.HardwareRegisterStateDictionary != null && node.UniqueID != null)
                {
                    var state = _Preferences.HardwareRegisterStateDictionary.GetOrInsertNew(node.UniqueID);

                    if (isFavorite != null)
                        state.IsFavorite = isFavorite.Value;
                    if (isLive != null)
                        state.IsLive = isLive.Value;
                    if (isRecent != null)
                    {
                        // A recent flag is stored as the current UTC file time, and 0 means not
                        // recent; AddHardwareRegister later treats any LastUsed above 0 as recent.
                        state.LastUsed = isRecent.Value ? DateTime.Now.ToFileTimeUtc() : 0;
                        node.IsRecent = isRecent.Value;
                    }
                }

                // Called even when nothing was stored, so any preferences created above are marked
                // as existing and get saved.
                _PreferencesWrapper?.MarkCreated();
            }

            /// <summary>
            /// Rebuilds the whole tree from the current definition. It drops the CPU node
            /// reference, because clearing Nodes removed it, and it resets the type filter to All,
            /// which schedules a deferred filter pass.
            /// </summary>
            protected void PopulateTree()
            {
                TreeController.Nodes.Clear();
                _RegistersNode = null;
                TypeFilter = TypeFilterEnum.All;
                if (_MCUDefinition?.Definition == null)
                    return;

                using (TreeController.SuspendRowUpdates())
                {
                    foreach (var set in _MCUDefinition.Definition.RegisterSets)
                    {
                        GridNode.GridNodeCollection collection;
                        // A group node is made only when there are several register sets or the
                        // set has a name; a single unnamed set puts its registers straight at the
                        // top level.
                        if (_MCUDefinition.Definition.RegisterSets.Length > 1 || !string.IsNullOrEmpty(set.UserFriendlyName))
                        {
                            // The set's friendly name serves as both the display text and the
                            // preferences key; a group restores only its favorite flag.
                            var groupNode = new NodeWithFavoriteFlag(this, set.UserFriendlyName, set.UserFriendlyName) { IsCollapsed = !ExpandAll };
                            var state = _Preferences?.HardwareRegisterStateDictionary?.GetOrDefault(groupNode.UniqueID);
                            groupNode.IsFavorite = state?.IsFavorite ?? false;
                            TreeController.Nodes.Add(groupNode);
                            collection = groupNode.Nodes;
                        }
                        else
                            collection = TreeController.Nodes;

                        if (set.Registers != null)
                        {
                            foreach (var register in set.Registers)
                                AddHardwareRegister(collection, set, register, _PendingQueue, set.UserFriendlyName);
                        }
                    }
                }

                // New nodes start unfiltered, so an active text filter is reapplied to them.
                if (!string.IsNullOrEmpty(FilterController?.TextFilter))
                    ApplyFilter();
            }

            /// <summary>
            /// Adds one register node and its bit-field children, restoring each node's saved
            /// flags. Registers with a size of 0 or less are skipped completely, including their
            /// subregisters.
            /// </summary>
            private void AddHardwareRegister(GridNode.GridNodeCollection collection, HardwareRegisterSet set, HardwareRegister register, PendingQueryQueue queue, string parentSetID)
            {
                if (register.SizeInBits <= 0)
                    return;

                var registerNode = new NodeBase.Register(this, set, register, queue, parentSetID);
                collection.Add(registerNode);
                registerNode.IsCollapsed = true;

                var state = _Preferences?.HardwareRegisterStateDictionary?.GetOrDefault(registerNode.UniqueID);
                if (state != null)
                {
                    registerNode.IsFavorite = state.IsFavorite;
                    registerNode.IsLive = state.IsLive;
                    registerNode.IsRecent = state.LastUsed > 0;
                }

                if (register.SubRegisters == null || register.SubRegisters.Length == 0)
                    return;

                var subregisters = new List<HardwareSubRegister>(register.SubRegisters);
                // Sorted by descending FirstBit so that the highest bit field is listed first, in
                // the order bits are usually written.
                subregisters.Sort((a, b) => -a.FirstBit.CompareTo(b.FirstBit));

                foreach (var subregister in subregisters)
                {
                    // Fields that lie entirely outside the register are dropped; the steps below
                    // clamp the others to fit. For example, in a 32-bit register a field at
                    // FirstBit 28 with size 8 is cut to size 4.
                    if (subregister.SizeInBits <= 0 || subregister.FirstBit >= register.SizeInBits)
                        continue;

                    // The clamping assigns to the subregister objects taken from the definition,
                    // so later reads of those objects see the corrected values.
                    if (subregister.FirstBit < 0)
                        subregister.FirstBit = 0;
                    if (subregister.SizeInBits > register.SizeInBits)
                        subregister.SizeInBits = register.SizeInBits;
                    if (subregister.SizeInBits + subregister.FirstBit > register.SizeInBits)
                        subregister.SizeInBits = register.SizeInBits - subregister.FirstBit;

                    var subregisterNode = new NodeBase.SubRegister(this, registerNode, subregister);
                    state = _Preferences?.HardwareRegisterStateDictionary?.GetOrDefault(subregisterNode.UniqueID);
                    if (state != null)
                    {
                        subregisterNode.IsFavorite = state.IsFavorite;
                        subregisterNode.IsLive = state.IsLive;
                        subregisterNode.IsRecent = state.LastUsed > 0;
                    }

                    registerNode.Nodes.Add(subregisterNode);
                }
            }

            /// <summary>
            /// Posted to the dispatcher because Initialize and Disable may run when the tree cannot
            /// be changed directly; without a definition or accessor the tree is just emptied.
            /// </summary>
            private void RebuildRegisterNodes()
            {
                HostHelpers.TryPostToDispatcher(() =>
                {
                    if (_MCUDefinition?.Definition == null || RegisterAccessor == null)
                        TreeController.Nodes.Clear();
                    else
                        PopulateTree();
                });
            }

            /// <summary>
            /// Called after a format change or a cache reset: each visible node queues itself if it
            /// can be read, refreshes its bindings, and then the worker is started.
            /// </summary>
            private void RefreshVisibleNodes()
            {
                foreach (var node in VisibleNodes)
                {
                    node.EnqueueIfReadable(_PendingQueue);
                    node.RaiseValueUpdateEvents();
                }

                StartPendingRequestProcessing();
            }

            private void StartPendingRequestProcessing()
            {
                // Live mode: while the target runs and an auto-refresh accessor is locked, the
                // accessor is reset and visible nodes are requeued once LiveModeRefreshPeriod has
                // passed since the last completed batch, as checked by HasElapsed. This gives
                // periodic polling of live registers.
                if ((RegisterAccessor?.IsLocked ?? false) && AutoRefresh)
                {
                    if (RegisterAccessor?.IsReady == false && DateTimeExtensions.HasElapsed(_LastRefreshCompletionTime, HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.LiveModeRefreshPeriod))
                    {
                        RegisterAccessor?.Reset();
                        foreach (var node in VisibleNodes)
                            node.EnqueueIfReadable(_PendingQueue);
                    }
                }

                // UpdateInProgress allows only one worker thread at a time; reads requested
                // meanwhile stay queued for the follow-up run.
                if (_PendingQueue.IsEmpty || UpdateInProgress)
                    return;

                UpdateInProgress = true;
                // The read runs on a separate thread so that slow debugger round trips do not
                // block the UI; the finished status is stored in LastUpdateStatus.
                new Thread(() =>
                {
                    try
                    {
                        LastUpdateStatus = _PendingQueue.ProcessPendingRequests(RegisterAccessor);
                    }
                    catch (Exception ex)
                    {
                        _Dispatcher.BeginInvoke(new Action(() =>
                        {
                            LastUpdateStatus = new StatusMessage(StatusMessgeIcon.Warning, ex.Message);
                        }));
                    }
                    finally
                    {
                        // Always run on the dispatcher, even after a failure. If more reads were
                        // queued during the run, another batch starts at once; otherwise the
                        // completion time is stored for the live-mode period check.
                        _Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateInProgress = false;
                            if (!_PendingQueue.IsEmpty)
                                StartPendingRequestProcessing();
                            else
                                _LastRefreshCompletionTime = DateTime.Now;
                        }));
                    }
                }).Start();
            }

            /// <summary>
            /// Only raises update notifications; nodes then re-read through their implicit fetch
            /// mode, which queues outdated values when auto-refresh is on.
            /// </summary>
            private void InvalidateVisibleNodes()
            {
                foreach (var node in VisibleNodes)
                    node.RaiseValueUpdateEvents();
            }

            /// <summary>
            /// Attaches the controller to a debug session, or to none when wrapper is null, and
            /// rebuilds the tree. It is also called again after a register definition is imported.
            /// </summary>
            internal void Initialize(DebugSession wrapper)
            {
                _MCUDefinition = wrapper?.MCURegisters;
                RegisterAccessor = wrapper?.RegisterWatcher;
                TypicalAddressForLayout = "0x88888888";

                // The live-mode column is shown only when the accessor is locked, meaning it can
                // read while the target runs.
                if (RegisterAccessor?.IsLocked ?? false)
                    LiveModeColumnWidth = double.NaN;
                else
                    LiveModeColumnWidth = 0;

                if (RegisterAccessor != null && _MCUDefinition != null)
                {
                    // StatusChanged is handled as a resume and DataReceived as a stop.
                    RegisterAccessor.StatusChanged += OnTargetResumed;
                    RegisterAccessor.DataReceived += OnTargetStopped;
                    // If the target is already stopped when attaching, the stop handler is run now
                    // so the first values and the CPU node appear without waiting for an event.
                    if (RegisterAccessor.IsReady)
                        OnTargetStopped(null, null);
                    State = StateEnum.HasRegisters;
                }
                else
                    State = StateEnum.Empty;

                try
                {
                    AutoRefresh = HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.AutoRefreshValues;
                }
                catch
                {
                }

                // Preferences are only loaded here (GetOrCreate(false)); they are created on the
                // first flag change or when preferences are saved.
                _PreferencesWrapper = wrapper?.Project.EmbeddedPreferences;
                _Preferences = _PreferencesWrapper?.GetOrCreate(false) as EmbeddedDebugSubsystemPreferences;
                _Wrapper = wrapper;

                if (ControlResources != null)
                {
                    FilterController = new FilterControllerImpl(this, _Preferences?.Suggestions?.HardwareRegisterFilters);
                    if (wrapper != null)
                    {
                        // Before the session saves preferences, the current filter suggestions are
                        // copied into them and marked for saving.
                        wrapper.PreferencesSaving += (s, e) =>
                        {
                            var prefs = (s as DebugSession).Project.EmbeddedPreferences.GetOrCreate(true) as EmbeddedDebugSubsystemPreferences;
                            if (prefs?.Suggestions != null)
                                prefs.Suggestions.HardwareRegisterFilters = FilterController.Suggestions.SuggestedFilters;
                            (s as DebugSession).Project.EmbeddedPreferences.MarkCreated();
                        };
                    }
                }

                RebuildRegisterNodes();
            }

            /// <summary>
            /// Drops the definition and disposes the accessor; the rebuild then finds no accessor
            /// and clears the tree. Register nodes left alive report Expired from then on.
            /// </summary>
            internal void Disable()
            {
                _MCUDefinition = null;
                RegisterAccessor?.Dispose();
                RegisterAccessor = null;
                RebuildRegisterNodes();
            }

            public void ResetCacheAndUpdateView()
            {
                RegisterAccessor?.Reset();
                RefreshVisibleNodes();
            }

            /// <summary>
            /// Runs on the dispatcher. The stop time is stored so the timer waits
            /// RegisterUpdateDelayAfterStop before starting its own reads.
            /// </summary>
            protected void OnTargetStopped(object sender, EventArgs e)
            {
                HostHelpers.TryPostToDispatcher(() =>
                {
                    InvalidateVisibleNodes();
                    _LastStopTime = DateTime.Now;
                    RecreateCPURegistersNode();
                    OnPropertyChanged(nameof(StatusLine));
                });
            }

            /// <summary>
            /// The register list is fetched on a background thread, and failures such as a missing
            /// accessor are ignored so that no CPU node appears. When the option is off, the node
            /// is removed from the top level.
            /// </summary>
            private void RecreateCPURegistersNode()
            {
                if (ShowCPURegisters)
                {
                    new Thread(() =>
                    {
                        try
                        {
                            _LastKnownCPURegisters = RegisterAccessor.GetRegisterArray();
                            HostHelpers.TryPostToDispatcher(DoRecreateCPURegistersNode);
                        }
                        catch
                        {
                        }
                    }).Start();
                    return;
                }

                if (_RegistersNode != null)
                {
                    int index = TreeController.Nodes.IndexOf(_RegistersNode);
                    if (index != -1)
                        TreeController.Nodes.ReplaceRange(index, 1, new GridNode[0]);
                    _RegistersNode = null;
                }
            }

            /// <summary>
            /// Inserts the CPU node at the top of the tree the first time. Later calls keep the
            /// node and its collapsed state but rebuild its children from the newly fetched
            /// register list.
            /// </summary>
            private void DoRecreateCPURegistersNode()
            {
                if (_RegistersNode == null)
                {
                    _RegistersNode = new CPURegistersNode(new ChildProvider(ProvideCPURegisterNodes)) { IsCollapsed = !ExpandAll };
                    // Children of a collapsed node are built by its ChildProvider; an expanded
                    // node is filled at once, because it is already showing.
                    TreeController.Nodes.ReplaceRange(0, 0, new GridNode[] { _RegistersNode });
                    if (!_RegistersNode.IsCollapsed)
                        ProvideCPURegisterNodes(_RegistersNode);

                    if (!string.IsNullOrEmpty(FilterController?.TextFilter))
                        ApplyFilter();
                }
                else
                {
                    using (TreeController.SuspendRowUpdates())
                    {
                        _RegistersNode.Nodes.Clear();
                        _RegistersNode.ChildProvider = new ChildProvider(ProvideCPURegisterNodes);
                        if (!_RegistersNode.IsCollapsed)
                            _RegistersNode.ChildProvider.Invoke(_RegistersNode);
                    }
                }
            }

            /// <summary>
            /// Turns each CPU register into a synthetic register node with no set and no group, so
            /// its UniqueID is the register name and its saved flags would share that key.
            /// </summary>
            private void ProvideCPURegisterNodes(GridNode node)
            {
                if (RegisterAccessor == null)
                    return;

                foreach (var cpuRegister in _LastKnownCPURegisters.EnsureNotNull())
                {
                    // The query prints the register in hex and the regex takes the hex value from
                    // the end of the reply line; writes use the set format with the value in hex.
                    node.Nodes.Add(new NodeBase.Register(this, null, new HardwareRegister
                    {
                        Name = cpuRegister.SymbolName,
                        SizeInBits = cpuRegister.SymbolSize,
                        Extension = new HardwareRegisterExtension
                        {
                            QueryCommand = "p/x $" + cpuRegister.SymbolName,
                            QueryRegex = "\\$[0-9]+ = (0x[0-9a-fA-F]+)$",
                            SetFormat = "-gdb-set $" + cpuRegister.SymbolName + " = 0x{0:x}"
                        }
                    }, _PendingQueue, null));
                }
            }

            /// <summary>
            /// Runs on the dispatcher: clears any manual refresh, updates the running-state
            /// message, and refreshes visible nodes, which then report NonLive unless they are
            /// live.
            /// </summary>
            protected void OnTargetResumed(object sender, EventArgs e)
            {
                HostHelpers.TryPostToDispatcher(() =>
                {
                    _ManualRefreshInProgress = false;
                    OnPropertyChanged(nameof(StatusLine));
                    InvalidateVisibleNodes();
                });
            }

            /// <summary>
            /// The flag lets a timer tick proceed even with auto-refresh off while it is set;
            /// finally makes sure it is cleared even if the refresh throws.
            /// </summary>
            public void DoManualRefresh()
            {
                _ManualRefreshInProgress = true;
                try
                {
                    ResetCacheAndUpdateView();
                }
                finally
                {
                    _ManualRefreshInProgress = false;
                }
            }

            /// <summary>
            /// Starts queued reads only when an accessor exists, at least
            /// RegisterUpdateDelayAfterStop has passed since the last stop, the target is stopped
            /// or live reading is possible, and auto-refresh or a manual refresh allows it.
            /// </summary>
            private void RefreshTimer_Tick(object sender, EventArgs e)
            {
                var accessor = RegisterAccessor;
                if (accessor == null || (DateTime.Now - _LastStopTime).TotalMilliseconds < RegisterUpdateDelayAfterStop)
                    return;

                if (!accessor.IsReady && !accessor.IsLocked)
                    return;

                if (!AutoRefresh && !_ManualRefreshInProgress)
                    return;

                StartPendingRequestProcessing();
            }

            /// <summary>
            /// Base of every tree row that can carry favorite, live and recent flags; UniqueID is
            /// the key those flags are stored under in the project preferences.
            /// </summary>
            public class NodeWithFavoriteFlag : GridNode, INotifyPropertyChanged
            {
                public NodeWithFavoriteFlag(ControllerImpl controller, string text, string uniqueID) : base(text)
                {
                    _Controller = controller;
                    UniqueID = uniqueID;
                }

                bool _IsFavorite;

                public bool IsFavorite
                {
                    get => _IsFavorite; set
                    {
                        if (_IsFavorite == value)
                            return;

                        _IsFavorite = value;
                        OnPropertyChanged(nameof(IsFavorite));
                        _Controller.OnNodeFlagsChanged(this, isFavorite: value, isLive: null);
                    }
                }

                /// <summary>
                /// A plain field without change notification; it is set when nodes are built, on
                /// selection and when cleared, and read by the Recent filter.
                /// </summary>
                public bool IsRecent;
                /// <summary>
                /// Groups cannot be live: the base ignores assignments, and register nodes override
                /// this.
                /// </summary>
                public virtual bool IsLive { get => false; set { } }
                public virtual bool IsDependent => false;

                protected readonly ControllerImpl _Controller;
                public readonly string UniqueID;


                public bool MatchesFlagFilter(TypeFilterEnum filter)
                {
                    switch (filter)
                    {
                        case TypeFilterEnum.Favorite:
                            return IsFavorite;
                        case TypeFilterEnum.Live:
                            return IsLive;
                        case TypeFilterEnum.Recent:
                            return IsRecent;
                        default:
                            return true;
                    }
                }

                public virtual string FormattedSize => null;
                public virtual string FormattedAddress => null;
                public virtual string FormattedAccessMode => null;
                public event PropertyChangedEventHandler PropertyChanged;

                protected virtual void OnPropertyChanged(string name)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }

            /// <summary>
            /// Collects registers waiting to be read. The HashSet ignores duplicates, so a register
            /// requested many times in one cycle is read once.
            /// </summary>
            public class PendingQueryQueue
            {
                public bool IsEmpty => _Queue.Count == 0;

                HashSet<NodeBase.Register> _Queue = new HashSet<NodeBase.Register>();

                public void EnqueueRegister(NodeBase.Register registerContext)
                {
                    _Queue.Add(registerContext);
                }

                internal StatusMessage ProcessPendingRequests(IRegisterWatcher accessor)
                {
                    // The set is swapped for an empty one, so registers queued while this batch
                    // runs go into the next batch and are not lost.
                    var q = Interlocked.Exchange(ref _Queue, new HashSet<NodeBase.Register>());

                    var t0 = DateTime.Now;
                    int howMany = 0;
                    IExpressionEvaluator3 cache = null;
                    // With consolidation enabled, one watch is made over all queued registers so
                    // that adjacent addresses can be read together; each register then takes its
                    // value from it, falling back to a single read when it gives none.
                    if (HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.ConsolidateAdjacentRegisterReads)
                        cache = accessor?.CreateWatch(q.Select(r => r.RelatedRegister));

                    foreach (var r in q)
                    {
                        r.TryGetValue(NodeBase.ValueFetchMode.FetchImmediately, cache);
                        howMany++;
                    }

                    // For example, three registers read in 12 ms give "Read 3 register(s) in 12
                    // msec".
                    return new StatusMessage(StatusMessgeIcon.Done, $"Read {howMany} register(s) in {(DateTime.Now - t0).TotalMilliseconds:f0} msec");
                }
            }

            /// <summary>
            /// Common base of register and bit-field rows: it turns cached values into display
            /// text, parses edits and writes them, and checks whether a write had any effect.
            /// Subclasses supply the actual reading, writing and value formatting.
            /// </summary>
            public abstract class NodeBase : NodeWithFavoriteFlag
            {
                /// <summary>
                /// One value read from a node, with the previous value used for change highlighting
                /// and deltas.
                /// </summary>
                public struct FetchedValue
                {
                    public readonly ulong Value;
                    public readonly ulong PreviousValue;

                    public bool HasRelevantValue
                    {
                        get
                        {
                            return State == ValueState.Normal || State == ValueState.RecentlyChanged;
                        }
                    }
                    public readonly ValueState State;

                    public FetchedValue(ulong value, ValueState state, ulong previousValue = 0)
                    {
                        Value = value;
                        State = state;
                        PreviousValue = previousValue;
                    }

                    /// <summary>
                    /// Derives the state from the two values: 5 after 5 is Normal, and 7 after 5 is
                    /// RecentlyChanged.
                    /// </summary>
                    public FetchedValue(ulong value, ulong previousValue)
                    {
                        Value = value;
                        PreviousValue = previousValue;
                        State = value == previousValue ? ValueState.Normal : ValueState.RecentlyChanged;
                    }
                }

                public abstract BSPEngine.HardwareRegister RelatedRegister { get; }
                public abstract int SizeInBits { get; }
                public abstract bool IsReadOnly { get; }
                public abstract string DisplayName { get; }

                public abstract override string FormattedAddress { get; }

                public enum ValueFetchMode
                {
                    NeverFetch,
                    QueueIfOutdated,
                    FetchImmediately,
                }
                public abstract FetchedValue TryGetValue(ValueFetchMode fetchMode, IExpressionEvaluator3 cache = null);
                protected abstract bool TrySetValue(IRegisterWatcher accessor, ulong value);
                public abstract void EnqueueIfReadable(PendingQueryQueue queue);

                /// <summary>
                /// An entry in a register's change history. Only the raw value is stored; ValueText
                /// formats it when read, using the controller's current number format.
                /// </summary>
                public struct ChangeRecord
                {
                    public readonly DateTime Timestamp;

                    public string TimeText => TimeFormatter.ToAlwaysUniqueShortForm(Timestamp);
                    readonly ControllerImpl _Controller;

                    public string ValueText => FormatRegisterValue(Value, _Controller.ValueFormat, _SizeInBits);
                    readonly int _SizeInBits;
                    public readonly ulong Value;

                    public ChangeRecord(ControllerImpl controller, ulong value, int sizeInBits)
                    {
                        _Controller = controller;
                        _SizeInBits = sizeInBits;
                        Value = value;
                        Timestamp = DateTime.Now;
                    }
                }


                /// <summary>
                /// The value of the last write that differed from the known value; it is compared
                /// against the next real reading and then cleared.
                /// </summary>
                ulong?_LastWrittenValue;
                bool _LastWriteHadNoEffect;
                public override string FormattedAccessMode => RelatedRegister?.ReadOnly ?? false ? "R" : "R/W";

                public override string FormattedSize => SizeInBits.ToString();

                protected NodeBase(ControllerImpl controller, string text, string uniqueID) : base(controller, text, uniqueID)
                {
                }

                /// <summary>
                /// With auto-refresh on, reading a property queues outdated values; with it off,
                /// display reads never reach the target.
                /// </summary>
                protected ValueFetchMode ImplicitFetchMode
                {
                    get
                    {
                        return _Controller.AutoRefresh ? ValueFetchMode.QueueIfOutdated : ValueFetchMode.NeverFetch;
                    }
                }

                protected FetchedValue TryGetValue()
                {
                    return TryGetValue(ImplicitFetchMode, null);
                }

                public string StringValue
                {
                    get
                    {
                        var v = TryGetValue();
                        // NonLive means the target is running and the register is not live;
                        // Unavailable means it has never been read. The text tells the user how to
                        // get a value.
                        if (v.State == ValueState.NonLive)
                            return "(unavailable when running)";
                        else if (v.State == ValueState.Unavailable)
                        {
                            if (!_Controller.AutoRefresh)
                                return "(click here to read)";
                            else
                                return "(loading...)";
                        }
                        else
                            return DoFormatValue(v.Value, _Controller.ValueFormat);
                    }
                    set
                    {
                        try
                        {
                            var newValue = HardwareRegistersToolControl.ParseValueFromUser(value, _Controller.ValueFormat);
                            // The parsed value is masked to the node's width: an 8-bit node given
                            // "0x1FF" writes 0xFF. 64-bit nodes are not masked, because the shift
                            // would overflow.
                            if (SizeInBits < 64)
                                newValue &= ((1ul << SizeInBits) - 1);
                            TrySetValueWithCheck(_Controller.RegisterAccessor, newValue);
                        }
                        catch (Exception ex)
                        {
                            MessageDialogs.HandleException(ex);
                        }
                    }
                }

                protected abstract string DoFormatValue(ulong value, VisualGDBSettings.EmbeddedSettings.NumberFormat valueFormat);

                /// <summary>
                /// Shown only while the value is marked RecentlyChanged. The difference is
                /// formatted unsigned with an explicit sign: a change from 10 to 7 in decimal gives
                /// " (-3)".
                /// </summary>
                public string DeltaText
                {
                    get
                    {
                        var res = TryGetValue();
                        if (res.State != ValueState.RecentlyChanged)
                            return null;

                        if (res.Value > res.PreviousValue)
                            return " (+" + DoFormatValue(res.Value - res.PreviousValue, _Controller.ValueFormat) + ")";
                        else
                            return " (-" + DoFormatValue(res.PreviousValue - res.Value, _Controller.ValueFormat) + ")";
                    }
                }

                /// <summary>
                /// Null only when the value is Unavailable; Expired and NonLive still give the last
                /// value read.
                /// </summary>
                public ulong? RawValue
                {
                    get
                    {
                        var v = TryGetValue();
                        if (v.State == ValueState.Unavailable)
                            return null;
                        else
                            return v.Value;
                    }
                    set
                    {
                        if (value != null)
                            TrySetValueWithCheck(_Controller.RegisterAccessor, value.Value);
                    }
                }

                /// <summary>
                /// Any non-zero value counts as true, so a checkbox bound to a 1-bit field shows
                /// the bit directly.
                /// </summary>
                public bool? BoolValue
                {
                    get
                    {
                        var val = TryGetValue();
                        if (val.State == ValueState.Unavailable)
                            return null;
                        return val.Value != 0;
                    }
                    set
                    {
                        if (value != null)
                            TrySetValueWithCheck(_Controller.RegisterAccessor, (value.Value ? 1u : 0u));
                    }
                }

                /// <summary>
                /// Every user write goes through here. When the known value differs from the new
                /// one, the new value is remembered so that the next reading can show whether the
                /// write took effect.
                /// </summary>
                protected bool TrySetValueWithCheck(IRegisterWatcher accessor, ulong value)
                {
                    var currentValue = TryGetValue(ValueFetchMode.NeverFetch);
                    if (currentValue.State == ValueState.Normal || currentValue.State == ValueState.RecentlyChanged)
                    {
                        if (value != currentValue.Value)
                            _LastWrittenValue = value;
                    }
                    return TrySetValue(accessor, value);
                }

                public bool LastWriteHadNoEffect
                {
                    get => _LastWriteHadNoEffect; set
                    {
                        _LastWriteHadNoEffect = value;
                        OnPropertyChanged(nameof(LastWriteHadNoEffect));
                    }
                }

                public ValueState State => TryGetValue().State;
                public event EventHandler ValueUpdated;
                public event EventHandler IsLiveUpdated;


                /// <summary>
                /// Called after each fetch and on view refreshes. It notifies the value bindings,
                /// then uses the cached value to settle any pending write check, and only then
                /// raises ValueUpdated, which SubRegister children and the selected-node handler
                /// listen to.
                /// </summary>
                public virtual void RaiseValueUpdateEvents()
                {
                    OnPropertyChanged(nameof(StringValue));
                    OnPropertyChanged(nameof(BoolValue));
                    OnPropertyChanged(nameof(State));
                    OnPropertyChanged(nameof(DeltaText));

                    var v = TryGetValue(ValueFetchMode.NeverFetch);

                    // Example: the register reads 0x00, the user writes 0x01, and the re-read
                    // still gives 0x00, so LastWriteHadNoEffect becomes true and StatusLine shows
                    // the warning.
                    if (_LastWrittenValue != null && v.HasRelevantValue)
                    {
                        LastWriteHadNoEffect = _LastWrittenValue.Value != v.Value;
                        _LastWrittenValue = null;
                    }

                    ValueUpdated?.Invoke(this, EventArgs.Empty);
                }

                public abstract ChangeRecord[] Changes { get; }

                /// <summary>
                /// A whole register: it reads and writes through the accessor, caches the last
                /// value and keeps a bounded history of changes.
                /// </summary>
                public class Register : NodeBase
                {
                    /// <summary>
                    /// The UniqueID is "group.name", or just the name when there is no group;
                    /// subregister IDs extend it, so renaming a group changes every stored key
                    /// below it.
                    /// </summary>
                    public Register(ControllerImpl controller, BSPEngine.HardwareRegisterSet set, BSPEngine.HardwareRegister register, PendingQueryQueue queue, string groupID)
                        : base(controller, register.Name, string.IsNullOrEmpty(groupID) ? register.Name : (groupID + "." + register.Name))
                    {
                        _Register = register;
                        OptionalRegisterSet = set;
                        _Queue = queue;
                    }

                    readonly BSPEngine.HardwareRegister _Register;
                    public override BSPEngine.HardwareRegister RelatedRegister => _Register;

                    public BSPEngine.HardwareRegisterSet OptionalRegisterSet { get; }

                    public override int SizeInBits => _Register.SizeInBits;

                    public override string DisplayName => RelatedRegister.Name;

                    public override string FormattedAddress => RelatedRegister.Address ?? "";

                    bool _IsLive;

                    /// <summary>
                    /// Also notifies subregisters through IsLiveUpdated, refreshes the value text,
                    /// since NonLive may no longer apply, and stores the flag.
                    /// </summary>
                    public override bool IsLive
                    {
                        get => _IsLive; set
                        {
                            _IsLive = value;
                            OnPropertyChanged(nameof(IsLive));
                            IsLiveUpdated?.Invoke(this, EventArgs.Empty);
                            RaiseValueUpdateEvents();
                            _Controller.OnNodeFlagsChanged(this, isFavorite: null, isLive: value);
                        }
                    }

                    readonly VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl.ControllerImpl.PendingQueryQueue _Queue;

                    /// <summary>
                    /// Nothing is queued while the target is running unless the register is live,
                    /// because only live registers can be read then.
                    /// </summary>
                    public override void EnqueueIfReadable(PendingQueryQueue queue)
                    {
                        var accessor = _Controller.RegisterAccessor;
                        if (accessor == null)
                            return;

                        if (!accessor.IsReady && !IsLive)
                            return;

                        queue.EnqueueRegister(this);
                    }

                    /// <summary>
                    /// Gives the cached value and its state, reading or queueing a new value
                    /// depending on fetchMode. _CacheGeneration stores accessor.RegisterCount at
                    /// the last successful read, and -1 means never read; when the two differ, the
                    /// cached value is out of date.
                    /// </summary>
                    public override FetchedValue TryGetValue(ValueFetchMode fetchMode, IExpressionEvaluator3 cache = null)
                    {
                        var accessor = _Controller.RegisterAccessor;
                        if (accessor == null)
                            return new FetchedValue(_LastFetchResult.Value, ValueState.Expired, 0);
                        if (!accessor.IsReady && !IsLive)
                            return new FetchedValue(_LastFetchResult.Value, ValueState.NonLive, 0);
                        // Taken before any fetch: a register read for the first time is reported
                        // as Normal, not RecentlyChanged.
                        var valueAvailable = _CacheGeneration >= 0;
                        if (_CacheGeneration != accessor.RegisterCount)
                        {
                            if (fetchMode != ValueFetchMode.NeverFetch)
                            {
                                if (fetchMode == NodeBase.ValueFetchMode.FetchImmediately)
                                    DoUpdateCachedValueAndRaiseUpdatedEvents(accessor, cache);
                                else
                                    _Queue.EnqueueRegister(this);
                            }

                            // Still out of date after the fetch attempt, because reads were only
                            // queued or failed: the old value is reported as Expired, or
                            // Unavailable if the register was never read.
                            if (_CacheGeneration != accessor.RegisterCount)
                                return new FetchedValue(_LastFetchResult.Value, _CacheGeneration != -1 ? ValueState.Expired : ValueState.Unavailable, 0);
                        }

                        // Example: the first read with RegisterCount 3 sets the generation to 3
                        // and reports Normal; when RegisterCount later becomes 4 with auto-refresh
                        // on, the register is queued and reports Expired until the worker reads
                        // it.
                        if (valueAvailable)
                            return new FetchedValue(_LastFetchResult.Value, _PreviousValue);
                        else
                            return new FetchedValue(_LastFetchResult.Value, VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl.ControllerImpl.ValueState.Normal, 0);


                    }

                    protected override string DoFormatValue(ulong value, VisualGDBSettings.EmbeddedSettings.NumberFormat valueFormat)
                    {
                        return FormatRegisterValue(value, valueFormat, SizeInBits);
                    }

                    /// <summary>
                    /// Returns false with 0 when the accessor gives anything other than an integral
                    /// value, such as a failed read.
                    /// </summary>
                    public bool TryFetchValueDirectly(IRegisterWatcher accessor, out ulong value)
                    {
                        var q = accessor.ReadRegister(_Register) as VisualGDBExpressions.ExpressionValue.Integral;
                        if (q != null)
                        {
                            value = q.Value;
                            return true;
                        }

                        value = 0;
                        return false;
                    }

                    ulong _PreviousValue;
                    int _CacheGeneration = -1;

                    public override ChangeRecord[] Changes => _Changes.ToArray();

                    ChangeRecord _LastFetchResult; LinkedList<ChangeRecord> _Changes = new LinkedList<ChangeRecord>();

                    /// <summary>
                    /// Takes the new value from the batch watch or reads it directly, updates the
                    /// history and cache generation, and raises the update events. A failed read
                    /// changes nothing, so the register stays out of date.
                    /// </summary>
                    private void DoUpdateCachedValueAndRaiseUpdatedEvents(IRegisterWatcher accessor, IExpressionEvaluator3 cache)
                    {
                        ulong value;
                        if (cache?.Evaluate(_Register) is VisualGDBExpressions.ExpressionValue.Integral q)
                            value = q.Value;
                        else if (!TryFetchValueDirectly(accessor, out value))
                            return;

                        _PreviousValue = _LastFetchResult.Value;

                        // The previous result is appended only if it was a real reading, because a
                        // default timestamp marks the empty initial record, and only before a
                        // change when it is not stored yet.
                        if (_LastFetchResult.Timestamp != default(DateTime) && value != _LastFetchResult.Value && _Changes.Last?.Value.Timestamp != _LastFetchResult.Timestamp)
                            _Changes.AddLast(_LastFetchResult);

                        // Example: reads of 5 at t1 and t2, then 7 at t3. The t1 record was stored
                        // as a change; at t3 the t2 record is added first, so the history shows
                        // that 5 was still current at t2, and then the t3 record of 7 follows.
                        _LastFetchResult = new ChangeRecord(_Controller, value, _Register.SizeInBits);
                        if (_LastFetchResult.Value != _PreviousValue)
                            _Changes.AddLast(_LastFetchResult);

                        // The oldest entries are removed once the history exceeds the configured
                        // HistorySize.
                        while (_Changes.Count > HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.HistorySize)
                            _Changes.RemoveFirst();

                        // On the first successful read the previous value is set equal to the
                        // current one, so the default record's 0 never produces a change
                        // highlight.
                        if (_CacheGeneration == -1)
                            _PreviousValue = _LastFetchResult.Value;

                        _CacheGeneration = accessor.RegisterCount;
                        RaiseValueUpdateEvents();
                    }

                    internal ulong PreviousValue => _PreviousValue;

                    /// <summary>
                    /// A rejected write returns false without a re-read; an accepted one is read
                    /// back at once, which triggers the write check in RaiseValueUpdateEvents.
                    /// </summary>
                    protected override bool TrySetValue(IRegisterWatcher accessor, ulong value)
                    {
                        if (!accessor.WriteRegister(RelatedRegister, value))
                            return false;

                        TryGetValue(ValueFetchMode.FetchImmediately);
                        return true;
                    }

                    public override bool IsReadOnly => RelatedRegister.ReadOnly;
                }

                /// <summary>
                /// A bit field shown below its register. It has no cache of its own: values come
                /// from the parent by extracting FirstBit..FirstBit+SizeInBits, and writes go
                /// through the parent.
                /// </summary>
                public class SubRegister : NodeBase
                {
                    /// <summary>
                    /// Entry of the value drop-down; Value is both the field value and the index
                    /// into the definition's KnownValues array.
                    /// </summary>
                    public class KnownValueWrapper
                    {
                        public readonly BSPEngine.HardwareSubRegister SubRegister;
                        public readonly uint Value;

                        public KnownValueWrapper(BSPEngine.HardwareSubRegister subRegister, uint value)
                        {
                            Value = value;
                            SubRegister = subRegister;
                        }

                        public override string ToString()
                        {
                            if (string.IsNullOrEmpty(SubRegister.KnownValues[Value].Name))
                                return BitFieldHelper.FormatBinary(Value, 0, SubRegister.SizeInBits);
                            else
                                return $"{SubRegister.KnownValues[Value].Name} ({BitFieldHelper.FormatBinary(Value, 0, SubRegister.SizeInBits)})";
                        }
                    }

                    public readonly BSPEngine.HardwareSubRegister RelatedSubRegister;
                    public readonly Register ParentRegister;
                    public KnownValueWrapper[] KnownValues { get; }
                    public SubRegister(ControllerImpl controller, Register register, BSPEngine.HardwareSubRegister subregister) : base(controller, subregister.Name, register.UniqueID + "." + subregister.Name)
                    {
                        ParentRegister = register;
                        RelatedSubRegister = subregister;

                        // The drop-down is offered only when the definition names every possible
                        // value: a 2-bit field needs exactly 4 entries, in value order.
                        if (subregister.KnownValues != null && subregister.KnownValues.Length == 1 << subregister.SizeInBits)
                        {
                            KnownValues = new KnownValueWrapper[subregister.KnownValues.Length];
                            for (uint i = 0; i < subregister.KnownValues.Length; i++)
                                KnownValues[i] = new KnownValueWrapper(subregister, i);
                        }

                        // A field refreshes whenever its parent does, because its value is cut
                        // from the parent's value.
                        register.ValueUpdated += (s, e) =>
                        {
                            RaiseValueUpdateEvents();
                        };
                        register.IsLiveUpdated += (s, e) =>
                        {
                            OnPropertyChanged(nameof(IsLive));
                        };
                    }

                    /// <summary>
                    /// Reuses the parent's history; each record keeps the parent's raw value but
                    /// formats it with the field's width.
                    /// </summary>
                    public override ChangeRecord[] Changes => ParentRegister.Changes.ArraySelect(c => new ChangeRecord(_Controller, c.Value, RelatedSubRegister.SizeInBits));

                    /// <summary>
                    /// -1 leaves the drop-down empty while no value is known; otherwise the field
                    /// value is the item index.
                    /// </summary>
                    public int SelectionIndex
                    {
                        get
                        {
                            var v = TryGetValue();
                            if (v.State == ValueState.Unavailable)
                                return -1;
                            else
                                return (int)v.Value;
                        }
                        set
                        {
                            TrySetValueWithCheck(_Controller.RegisterAccessor, (ulong)value);
                            OnPropertyChanged(nameof(SelectionIndex));
                        }
                    }

                    /// <summary>
                    /// Live mode belongs to the whole register, so setting it on a field marks the
                    /// parent live.
                    /// </summary>
                    public override bool IsLive { get => ParentRegister.IsLive; set => ParentRegister.IsLive = value; }

                    public override bool IsDependent => true;

                    public override void RaiseValueUpdateEvents()
                    {
                        base.RaiseValueUpdateEvents();
                        OnPropertyChanged(nameof(SelectionIndex));
                    }

                    public override BSPEngine.HardwareRegister RelatedRegister => ParentRegister.RelatedRegister;

                    public override int SizeInBits => RelatedSubRegister.SizeInBits;

                    /// <summary>
                    /// Shows the bit range from high to low: FirstBit 4 with size 3 gives "[6-4]",
                    /// and a single bit 0 gives "[0]".
                    /// </summary>
                    public override string FormattedAddress
                    {
                        get
                        {
                            if (RelatedSubRegister.SizeInBits == 1)
                                return $"[{RelatedSubRegister.FirstBit}]";
                            else
                                return $"[{RelatedSubRegister.FirstBit + RelatedSubRegister.SizeInBits - 1}-{RelatedSubRegister.FirstBit}]";
                        }
                    }

                    public override FetchedValue TryGetValue(ValueFetchMode fetchMode, IExpressionEvaluator3 cache = null)
                    {
                        var v = ParentRegister.TryGetValue(fetchMode, cache);
                        var val = BitFieldHelper.ExtractBits(v.Value, RelatedSubRegister.FirstBit, RelatedSubRegister.SizeInBits);
                        var state = v.State;
                        // The parent changing does not mean the field changed: if the parent goes
                        // from 0x12 to 0x32, bits 4-5 go from 1 to 3 and count as changed, while
                        // bits 0-3 stay 2 and are reported as Normal.
                        if (state == ValueState.RecentlyChanged)
                        {
                            var prev = BitFieldHelper.ExtractBits(ParentRegister.PreviousValue, RelatedSubRegister.FirstBit, RelatedSubRegister.SizeInBits);
                            if (prev == val)
                                state = ValueState.Normal;
                            else
                                return new FetchedValue(val, prev);
                        }

                        return new FetchedValue(val, state);
                    }

                    public override void EnqueueIfReadable(PendingQueryQueue queue)
                    {
                        ParentRegister.EnqueueIfReadable(queue);
                    }

                    protected override string DoFormatValue(ulong value, VisualGDBSettings.EmbeddedSettings.NumberFormat valueFormat)
                    {
                        return FormatSubRegisterValue(value, SizeInBits);
                    }

                    protected override bool TrySetValue(IRegisterWatcher accessor, ulong value)
                    {
                        // The parent is read directly from the target before the field bits are
                        // merged in, so the other fields keep their current hardware values and
                        // not a possibly outdated cache; if that read fails, nothing is written.
                        if (!ParentRegister.TryFetchValueDirectly(accessor, out var currentValue))
                            return false;

                        var newValue = BitFieldHelper.SetBits(currentValue, RelatedSubRegister.FirstBit, RelatedSubRegister.SizeInBits, value);
                        return ParentRegister.TrySetValue(accessor, newValue);
                    }

                    /// <summary>
                    /// 1-bit fields get a checkbox and fully named fields get a drop-down;
                    /// everything else uses the regular text template.
                    /// </summary>
                    public override System.Windows.DataTemplate SelectValueTemplate(HardwareRegisterValueTemplateSelector selector)
                    {
                        if (SizeInBits == 1)
                            return selector.Checkbox;
                        if (KnownValues != null)
                            return selector.ComboBox;

                        return base.SelectValueTemplate(selector);
                    }

                    public override bool IsReadOnly => ParentRegister.IsReadOnly;

                    public override string DisplayName => RelatedSubRegister.Name;
                }

                public virtual DataTemplate SelectValueTemplate(HardwareRegisterValueTemplateSelector selector)
                {
                    return selector.Regular;
                }

                public string ClipboardLine => Text + " = " + StringValue;
            }

            /// <summary>
            /// Freshness of a node's value: Unavailable means never read, Expired means out of date
            /// or without an accessor, and NonLive means the target is running and the register is
            /// not live.
            /// </summary>
            public enum ValueState
            {
                Unavailable,
                Normal,
                RecentlyChanged,
                Expired,
                NonLive,
            }

            /// <summary>
            /// Connects the shared filter box to this tree and keeps recent filter texts as
            /// suggestions, which Initialize loads from the project preferences and writes back
            /// when they are saved.
            /// </summary>
            public class FilterControllerImpl : FilterControllerBase
            {
                class SuggestionManagerImpl : NotifyPropertyChangedImpl, IFilterSuggestionManager
                {
                    public int AutoAddTimeout => HostHelpers.AppServices.AppSettings.Embedded.HardwareRegisters.FilterSaveTimeout;

                    private string[] _SuggestedFilters;

                    public string[] SuggestedFilters
                    {
                        get => _SuggestedFilters;
                        private set
                        {
                            _SuggestedFilters = value;
                            OnPropertyChanged(nameof(SuggestedFilters));
                        }
                    }

                    public SuggestionManagerImpl(string[] suggestions)
                    {
                        SuggestedFilters = suggestions;
                    }

                    /// <summary>
                    /// Moves or adds the text to the front without duplicates: adding "b" to
                    /// ["a","b"] gives ["b","a"].
                    /// </summary>
                    public void AddSuggestion(string value, SuggestionAddReason reason)
                    {
                        SuggestedFilters = SuggestedFilters.EnsureNotNull().PrependSlow(value).Distinct().ToArray();
                        OnPropertyChanged(nameof(SuggestedFilters));
                    }

                    /// <summary>
                    /// Removes every entry equal to the value; the result is also free of
                    /// duplicates.
                    /// </summary>
                    public void RemoveSuggestion(string value)
                    {
                        SuggestedFilters = SuggestedFilters.EnsureNotNull().Except(new[] { value }).ToArray();
                        OnPropertyChanged(nameof(SuggestedFilters));
                    }
                }


                ControllerImpl _Controller;
                public FilterControllerImpl(ControllerImpl controllerImpl, string[] suggestions) : base(new SuggestionManagerImpl(suggestions))
                {
                    _Controller = controllerImpl;
                }

                public FilterControllerBase.NameFilter GetParsedFilter()
                {
                    return _ParsedFilter;
                }

                /// <summary>
                /// The base class parses the filter text first, so the controller's pass reads the
                /// updated parsed filter.
                /// </summary>
                protected override void ApplyFilter()
                {
                    base.ApplyFilter();
                    _Controller.ApplyFilter();
                }
            }

            /// <summary>
            /// Matches only node Text against the parsed filter; without a filter controller or a
            /// parsed filter, every node's filter state is reset.
            /// </summary>
            void ApplyFilter()
            {
                using (TreeController.SuspendRowUpdates())
                {
                    var filter = FilterController?.GetParsedFilter();
                    foreach (var v in TreeController.Nodes)
                        if (filter != null)
                            GridNode.ApplyAccordingToFilter(v, n => filter.Matches(n.Text));
                        else
                            GridNode.ResetFilter(v);
                }
            }

            /// <summary>
            /// Top-level node that holds the CPU registers; its children come from the
            /// ChildProvider given at construction.
            /// </summary>
            private class CPURegistersNode : GridNode
            {
                public CPURegistersNode(ChildProvider childProvider) : base("(CPU)")
                {
                    ChildProvider = childProvider;
                }
            }

            /// <summary>
            /// Only a whole register can be added, because SelectedRegister is null for bit fields
            /// and groups. The watch expression is the set's expression prefix followed by the
            /// register name.
            /// </summary>
            public void AddSelectionToWatch()
            {
                var sr = SelectedRegister;
                if (sr == null)
                    return;

                HostHelpers.AppServices.ProjectRegistry?.ExecuteCommand("Debug.AddWatch", SetOfSelectedRegister?.ExpressionPrefix + sr.Name);
            }

            public void AddSelectionToLiveVariables()
            {
                var sr = SelectedRegister;
                if (sr == null)
                    return;

                if (!GDBController.GDBWorkaroundDatabase.ParseAddr(sr.Address, out var addr))
                {
                    MessageDialogs.ShowError("Cannot parse register address: " + sr.Address);
                    return;
                }

                // The live variable type follows the register width, and widths other than 8, 16,
                // 32 or 64 bits, such as 24, fall back to a 32-bit hex type.
                var varType = ScalarVariableType.HexInt32;
                switch (sr.SizeInBits)
                {
                    case 8: varType = ScalarVariableType.HexInt8; break;
                    case 16: varType = ScalarVariableType.HexInt16; break;
                    case 32: varType = ScalarVariableType.HexInt32; break;
                    case 64: varType = ScalarVariableType.HexInt64; break;
                }

                HostHelpers.AppServices.ProjectRegistry?.AddLiveWatch(SetOfSelectedRegister?.ExpressionPrefix + sr.Name, sr.GDBExpression, addr, varType);
            }

            /// <summary>
            /// Null unless the selection is a whole register node.
            /// </summary>
            public HardwareRegister SelectedRegister => (SelectedNode as NodeBase.Register)?.RelatedRegister;

            public string SelectedRegisterName => SelectedRegister?.Name;
            public bool HasSelectedRegisterOrSubregister => SelectedNode is NodeBase.Register || SelectedNode is NodeBase.SubRegister;
            public bool SelectedRegisterHasSubregisters => (SelectedRegister?.SubRegisters?.Length ?? 0) != 0;

            HardwareRegisterSet SetOfSelectedRegister => (SelectedNode as NodeBase.Register)?.OptionalRegisterSet;

            public ResourceDictionary ControlResources;

            /// <summary>
            /// Lets the user pick a register description file and attaches it to the project, as
            /// the main definition or as an auxiliary one depending on isAuxiliary. XML definitions
            /// are referenced where they are, while other files are parsed as SVD and saved as a
            /// .mcudef file before being referenced. Initialize then reloads the tree from the
            /// updated session.
            /// </summary>
            public void ImportRegisterDefinition(bool isAuxiliary)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog() { Filter = "SVD and XML Files|*.svd;*.xml;*.xml.gz|All files|*.*" };
                if (dlg.ShowDialog() == true)
                {
                    if (_Wrapper?.Project != null)
                    {
                        try
                        {
                            var cache = _Wrapper?.Project;
                            MCUDefinition def;
                            string relativePath;

                            // Ready-made XML definitions, plain or gzipped, are only loaded and
                            // referenced by a path relative to the project folder.
                            if (dlg.FileName.EndsWith(".xml.gz", StringComparison.InvariantCultureIgnoreCase) || dlg.FileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                            {
                                def = XmlTools.LoadObject<MCUDefinition>(dlg.FileName);
                                relativePath = PathUtils.MakeRelativePath(cache.ProjectFolder, dlg.FileName, false);
                            }
                            else
                            {
                                // The parsed SVD is saved as a .mcudef in the project folder, or
                                // next to the source file when there is no project folder.
                                def = McuDefinitionLoader.ParseSVD(dlg.FileName, "Imported definition");
                                var defName = Path.ChangeExtension(Path.GetFileName(dlg.FileName), ".mcudef");
                                string actualPath;
                                if (cache.ProjectFolder == null)
                                    actualPath = relativePath = Path.Combine(Path.GetDirectoryName(dlg.FileName), defName);
                                else
                                {
                                    actualPath = Path.Combine(cache.ProjectFolder, defName);
                                    relativePath = defName;
                                }

                                XmlTools.SaveObject(def, actualPath);
                            }
                            // Relative paths are anchored to the project directory macro so the
                            // reference still resolves when the project is moved.
                            if (!Path.IsPathRooted(relativePath))
                                relativePath = "$(ProjectDir)\\" + relativePath;

                            if (def == null)
                                throw new Exception("Failed to parse the SVD file");

                            // Property change handling is suspended while the reference is added
                            // and the controller re-initialized, so the two steps act together.
                            using (_Wrapper.IncrementalPropertyChanges.SuspendOnCurrentThread(false))
                            {
                                _Wrapper.AddOrReplaceRegisterHeaderReference(relativePath, true, isAuxiliary: isAuxiliary);
                                Initialize(_Wrapper);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageDialogs.HandleException(ex);
                        }
                    }
                }
            }


            /// <summary>
            /// Built from the presenters currently loaded and visible, so refreshes and reads only
            /// affect rows on screen.
            /// </summary>
            NodeBase[] VisibleNodes => _VisiblePresenters.Select(p => p.DataContext as NodeBase).WhereNotNullArray();
            HashSet<ContentPresenter> _VisiblePresenters = new HashSet<ContentPresenter>();

            /// <summary>
            /// Keeps the set of visible value presenters in step with load, unload and visibility
            /// events; null presenters are ignored.
            /// </summary>
            public void OnValuePresenterLoaded(ContentPresenter presenter, bool loaded)
            {
                if (presenter != null)
                {
                    if (loaded)
                        _VisiblePresenters.Add(presenter);
                    else
                        _VisiblePresenters.Remove(presenter);
                }
            }

            /// <summary>
            /// Taken at construction, which happens on the UI thread when the control creates the
            /// controller; background code posts back through it.
            /// </summary>
            System.Windows.Threading.Dispatcher _Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            /// <summary>
            /// Copies one "Name = value" line per selected node, leaving out nodes without a line;
            /// with no multi-selection, only the focused node is copied.
            /// </summary>
            public void CopySelection(NodeBase[] allSelectedItems)
            {
                if (allSelectedItems.IsNullOrEmpty())
                {
                    ClipboardHelper.SetText(IntPtr.Zero, (SelectedNode as NodeBase)?.ClipboardLine);
                }
                else
                {
                    var builder = new StringWriter();
                    foreach (var n in allSelectedItems)
                    {
                        var line = n.ClipboardLine;
                        if (line != null)
                            builder.WriteLine(line);
                    }

                    ClipboardHelper.SetText(IntPtr.Zero, builder.ToString());
                }
            }
        }

        /// <summary>
        /// Updated only when the list has a selected item, so clearing the selection keeps the
        /// previous array for copying.
        /// </summary>
        ControllerImpl.NodeBase[] _AllSelectedItems;

        private void ShowTutorial_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.ShowHardwareRegisters);
        }

        private void ImportSVD_Click(object sender, RoutedEventArgs e)
        {
            Controller.ImportRegisterDefinition(false);
        }

        public void OnToolWindowActivating()
        {
        }

        public void OnWindowDisablingFromArbitraryThread()
        {
            // May be called from any thread, so Disable is posted to the dispatcher instead of
            // being run directly.
            HostHelpers.TryPostToDispatcher(Controller.Disable);
        }

        public void OnShownViaMenuCommand()
        {
        }

        public void OnToolWindowClosed()
        {
        }

        public void OnToolWindowVisibilityChanged(bool isVisible)
        {
        }

        public void SetLoadInProgressStatus(bool loadInProgress)
        {
            // Only marks the window Inactive when loading starts; the end of loading is handled by
            // Initialize setting a new State.
            if (loadInProgress)
                Controller.State = ControllerImpl.StateEnum.Inactive;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Forwards visibility to the controller, which starts or stops the refresh timer.
            Controller.ControlIsVisible = IsVisible;
        }

        private void ValuePresenter_Loaded(object sender, RoutedEventArgs e)
        {
            // The presenter is registered as visible only if it is actually visible when loaded;
            // the visibility handler below updates it later.
            if (sender is ContentPresenter cp)
                Controller.OnValuePresenterLoaded(cp, cp.IsVisible);
        }

        private void ValuePresenter_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ContentPresenter cp)
                Controller.OnValuePresenterLoaded(cp, false);
        }



        private void DropDownButton_InnerButtonClicked(object sender, RoutedEventArgs e)
        {
            // The button part of the refresh drop-down starts a manual refresh, which resets the
            // accessor and re-reads the visible registers even when auto-refresh is off.
            Controller.DoManualRefresh();
        }

        private void ContentPresenter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ContentPresenter cp)
                Controller.OnValuePresenterLoaded(cp, cp.IsVisible);
        }

        private void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            Controller.CopySelection(_AllSelectedItems);

        }

        private void AddToWatch_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddSelectionToWatch();
        }

        private void AddToLiveVariables_Click(object sender, RoutedEventArgs e)
        {
            Controller.AddSelectionToLiveVariables();
        }

        private void RefreshSingleRegister_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as ControllerImpl.NodeBase)?.TryGetValue(ControllerImpl.NodeBase.ValueFetchMode.FetchImmediately);
        }

        /// <summary>
        /// All selected registers get the same new state, the opposite of the first one's: if the
        /// first is not live, all become live.
        /// </summary>
        private void MarkLive_Click(object sender, RoutedEventArgs e)
        {
            bool? state = null;
            var lv = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListView;
            foreach (var nb in (lv?.SelectedItems).EnsureNotNull().OfType<ControllerImpl.NodeBase>())
            {
                if (state == null)
                    state = !nb.IsLive;
                nb.IsLive = state.Value;
            }
        }

        private void RemoveFromRecent_Click(object sender, RoutedEventArgs e)
        {
            var lv = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListView;
            foreach (var nb in (lv?.SelectedItems).EnsureNotNull().OfType<ControllerImpl.NodeBase>())
                Controller.ClearRecentFlag(nb);
            // Reassigning the same filter works because the TypeFilter setter does not compare
            // values.
            if (Controller.TypeFilter == ControllerImpl.TypeFilterEnum.Recent)
                Controller.TypeFilter = ControllerImpl.TypeFilterEnum.Recent;  //Trigger refresh
        }


        private void HideDetails_Click(object sender, RoutedEventArgs e)
        {
            Controller.DetailedViewMode = VisualGDBSettings.EmbeddedSettings.DetailedView.NoDetails;
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While a TextBox has focus, keys go to the editor and not to tree navigation.
            if (!(Keyboard.FocusedElement is TextBox))
                Controller.TreeController.HandlePreviewKeyDown(sender, e);

        }




        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListView view && view.SelectedItem != null)
            {
                // Keeps the selected row in view and stores the multi-selection used by the copy
                // command.
                view.ScrollIntoView(view.SelectedItem);
                _AllSelectedItems = view.SelectedItems?.OfType<ControllerImpl.NodeBase>().ToArray();
            }
        }

        private void ManageToolWindows_Click(object sender, RoutedEventArgs e)
        {
            ToolWindowManagerWindow.Run(HostHelpers.AppServices.ProjectRegistry.WindowManager, typeof(HardwareRegistersActivationReason));
        }
    }


}
