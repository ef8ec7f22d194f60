/*
 * Presents low-level live-watch nodes as rows of a grid tree and keeps each row in step with its
 * node. A background thread calls PerformPeriodicUpdatesFromBackgroundThread, which asks the node
 * for a fresh state and parks it in a single pending slot. The GUI thread's
 * PerformPeriodicUpdatesFromGUIThread then takes that state and applies the name, type, value,
 * flags and children. Child rows are rebuilt by SynchronizeNodes, which reuses adapters whose
 * underlying node is still present and disposes the rest. Suspension, plotting, breakpoints and
 * annotation labels are reported back to the node through PropagateSuspensionState, and per-node
 * settings live in a NodePreferences object that BuildPreferences refreshes for saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AlviVia;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;
using Adornments = VisualGDB.WPF.Adornments;
using MeldeTia.Tools;
using GalleRio.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    [Obfuscation(Exclude = true)]
    internal static partial class LiveWatchNodes
    {
        public partial class LiveWatchNodeAdapter: NodeBase
        {
            /// <summary>
            /// The wrapped low-level node; value, type, children, location and suspension all go
            /// through it, and DoDispose disposes it at most once.
            /// </summary>
            public ILiveWatchNode Node { get; }

            /// <summary>
            /// Bit flags tested by HasAnyCapability; they gate editing, suspension, plotting,
            /// breakpoints and child loading for this row.
            /// </summary>
            private readonly LiveWatchCapabilities _Capabilities;

            /// <summary>
            /// Written into the preferences as FormattedValue and passed back to ReplaceNode when
            /// an error node is retried.
            /// </summary>
            private readonly string _PreprocessedExpression;

            /// <summary>
            /// Null for top-level rows; IsDefaultSettings uses this to pick which default collapsed
            /// state applies.
            /// </summary>
            public readonly LiveWatchNodeAdapter ParentAdapter;
            /// <summary>
            /// Maps raw numeric values to enum entries for SelectedEnumValue; when null, that
            /// getter falls back to formatted text.
            /// </summary>
            private Dictionary<ulong, LiveWatchEnumValue> _EnumValueDict;
            /// <summary>
            /// A stored formatter ID equal to this value still counts as default in
            /// IsDefaultSettings.
            /// </summary>
            private readonly string _DefaultType;

            /// <summary>
            /// Created on first use; a non-empty set marks the node as important in
            /// PropagateSuspensionState.
            /// </summary>
            private HashSet<Adornments.LiveWatchCodeAnnotationLabel> _Labels;

            /// <summary>
            /// A 0/1 flag switched with Interlocked.Exchange so Node.Dispose runs only on the first
            /// DoDispose.
            /// </summary>
            private int _NodeDisposed;
            private string _RawType;
            /// <summary>
            /// Greater than zero while this row pushes its suspension to its children, so each
            /// child's change notification is not re-raised here one by one.
            /// </summary>
            private int _SuspendPropagationInProgress = 0;
            /// <summary>
            /// Hand-off slot between the background and GUI threads; only the latest state is kept,
            /// so a state overwritten before the GUI tick is never applied.
            /// </summary>
            private LiveWatchNodeState _PendingState;
            private string _StringValue;
            private IScalarVariableGraphHandle _Graph;
            /// <summary>
            /// Counts applied states; the first one (0) is treated as the initial value and is not
            /// highlighted as recently changed.
            /// </summary>
            private int _InternalGeneration;
            /// <summary>
            /// Children array from the last synchronization, compared element by element in
            /// RecreateChildren to skip rebuilding; reset to null when children are dropped on
            /// collapse.
            /// </summary>
            private ILiveWatchNode[] _LastKnownChildren;
            private BreakpointHandle _Breakpoint;
            public override bool IsNameEditable { get; }

            /// <summary>
            /// Read from Node on every access, so location-based properties follow the node's
            /// current location.
            /// </summary>
            private LiveWatchPhysicalLocation _Location => Node.Location;

            /// <summary>
            /// The host is told whether any label remains, and suspension is re-sent because labels
            /// count toward importance; the HashSet makes a repeated attach count once and removing
            /// an absent label harmless.
            /// </summary>
            public void AttachAnnotationLabel(Adornments.LiveWatchCodeAnnotationLabel label, bool attach)
            {
                if (_Labels == null)
                    _Labels = new HashSet<Adornments.LiveWatchCodeAnnotationLabel>();
                if (attach)
                    _Labels.Add(label);
                else
                    _Labels.Remove(label);

                _Host.OnAnnotationLabelAttached(this, _Labels.Count != 0);
                PropagateSuspensionState();
            }

            private bool HasAnyCapability(LiveWatchCapabilities capability)
            {
                // True if any bit of the mask is set, so a multi-flag argument means "any of
                // these", not "all".
                return (_Capabilities & capability) != 0;
            }

            /// <summary>
            /// Clearing Graph and Breakpoint through their setters disposes those handles and
            /// notifies the host before the node itself is disposed.
            /// </summary>
            protected override void DoDispose()
            {
                Graph = null;
                Breakpoint = null;
                if (Interlocked.Exchange(ref _NodeDisposed, 1) == 0)
                    Node.Dispose();
                base.DoDispose();
            }

            public override string Name
            {
                get { return this.Text; }
                set
                {
                    // A rename does not change Node; the host replaces this row with one built
                    // from the new expression.
                    if (this.Text == value || !IsNameEditable)
                        return;

                    _Host.ReplaceNode(this, value, null);
                    OnPropertyChanged("Name");
                }
            }

            public override bool IsValueEditable
            {
                get { return HasAnyCapability(LiveWatchCapabilities.CanSetValue); }
            }

            public override bool CanSuspend
            {
                get { return HasAnyCapability(LiveWatchCapabilities.CanSuspendExplicitly); }
            }

            public override string FormattedAddress
            {
                // Example: address 0x2000 prints as "0x00002000"; eight hex digits is a minimum,
                // so wider addresses print in full.
                get { return _Location.Address.HasValue ? string.Format("0x{0:x8}", _Location.Address.Value) : null; }
            }

            public override string RawType
            {
                get { return _RawType; }
            }

            public override bool IsSuspended
            {
                get
                {
                    // For recursive suspension the answer comes from the children. Example: three
                    // suspendable children, two suspended and one not, give enabled=2 and
                    // disabled=1, so false. Only when every suspendable child is suspended is it
                    // true; with no suspendable children the row's own stored flag is used.
                    if (HasAnyCapability(LiveWatchCapabilities.SuspendingOperatesRecursively))
                    {
                        int enabled = 0,
                            disabled = 0;
                        foreach (var child in this.Nodes.OfType<NodeBase>())
                            if (child.CanSuspend)
                            {
                                if (child.IsSuspended)
                                    enabled++;
                                else
                                    disabled++;
                            }

                        if (enabled != 0 || disabled != 0)
                            return disabled == 0;
                    }

                    return base.IsSuspended;
                }
                set
                {
                    // Stores the row's own flag and tells Node first, then for recursive
                    // suspension pushes the value to each suspendable child, with the counter
                    // raised so the children's callbacks are muted, and finally raises a single
                    // notification.
                    base.IsSuspended = value;
                    PropagateSuspensionState();
                    if (HasAnyCapability(LiveWatchCapabilities.SuspendingOperatesRecursively))
                    {
                        try
                        {
                            _SuspendPropagationInProgress++;
                            foreach (var child in this.Nodes.OfType<NodeBase>())
                                if (child.CanSuspend)
                                    child.IsSuspended = value;
                        }
                        finally
                        {
                            _SuspendPropagationInProgress--;
                        }

                        OnPropertyChanged("IsSuspended");
                    }
                }
            }

            /// <summary>
            /// Called by a child's OnPropertyChanged("IsSuspended") so that the aggregated getter
            /// above is read again.
            /// </summary>
            public void OnChildSuspendStateChanged()
            {
                if (_SuspendPropagationInProgress == 0)
                    OnPropertyChanged("IsSuspended");
            }

            public override string StringValue
            {
                get
                {
                    return _StringValue;
                }
                // Passes the text to the node for writing; a failure is shown in a dialog and not
                // rethrown. _StringValue is not set here, so the notification re-reads the old
                // text until the next pending state arrives.
                set
                {
                    try
                    {
                        this.Node.SetValueAsString(value);
                        OnValueChanged();
                    }
                    catch (Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                    }

                    OnPropertyChanged("StringValue");
                }
            }

            public override bool CanHaveGraph => HasAnyCapability(LiveWatchCapabilities.CanPlotValue) && Node is IScalarLiveWatchNode;

            public override SolidColorBrush GraphBrush => Graph is IScalarVariableGraphHandle graph ? SmartNavigationBar.MakeBrush(graph.Color, null) : null;

            public ILiveWatchFormatter SelectedFormatter
            {
                get { return (Node as IScalarLiveWatchNode)?.SelectedFormatter; }
                // For a non-scalar node the value is ignored, but the host is still marked as
                // changed.
                set
                {
                    if (Node is IScalarLiveWatchNode scalarNode)
                        scalarNode.SelectedFormatter = value;
                    _Host.MarkVariablesAsChanged();
                }
            }

            /// <summary>
            /// Does nothing while a graph already exists, so repeated calls never start a second
            /// plot.
            /// </summary>
            public void StartPlotting()
            {
                if (Node is IScalarLiveWatchNode n && HasAnyCapability(LiveWatchCapabilities.CanPlotValue) && Graph == null)
                    Graph = _Host.StartPlottingVariable(n);
            }

            public void TogglePlotting()
            {
                if (Graph == null)
                    StartPlotting();
                else
                    Graph = null;
            }

            /// <summary>
            /// Replacing the handle disposes the previous one, and assigning null stops plotting;
            /// suspension is re-sent because a graph makes the node important, and the host is
            /// marked changed so IsPlotting is saved again.
            /// </summary>
            public IScalarVariableGraphHandle Graph
            {
                get { return _Graph; }
                private set
                {
                    if (_Graph == value)
                        return;

                    _Graph?.Dispose();
                    _Graph = value;
                    OnPropertyChanged("Graph");
                    OnPropertyChanged("GraphBrush");
                    PropagateSuspensionState();
                    _Host.MarkVariablesAsChanged();
                }
            }

            public override void PerformPeriodicUpdatesFromGUIThread()
            {
                base.PerformPeriodicUpdatesFromGUIThread();
                // Swapping in null takes the latest state and empties the slot in one atomic step,
                // so each parked state is applied at most once.
                var state = Interlocked.Exchange(ref _PendingState, null);
                if (state != null)
                {
                    // Post-increment: the first applied state sees generation 0.
                    var generation = _InternalGeneration++;

                    // Children are refreshed before the row's own fields, and only when the state
                    // supplies them.
                    if (state.NewChildren != null)
                        RecreateChildren(LiveWatchChildrenRequestReason.RefreshingSingleNode, state.NewChildren);

                    // A null name or type in the state means "keep what the node reports".
                    var name = state.NewName ?? Node.Name;
                    if (name != this.Text)
                    {
                        this.Text = name;
                        OnPropertyChanged("Name");
                    }

                    var type = state.NewType ?? Node.RawType;
                    if (type != RawType)
                    {
                        _RawType = type;
                        OnPropertyChanged("RawType");
                    }

                    // Example: the first state carries "5" at generation 0, so it is stored as
                    // initial and not highlighted; a later "6" at generation 1 stamps the change
                    // time and highlights the row.
                    if (state.Value != _StringValue)
                    {
                        _StringValue = state.Value;
                        OnValueChanged(generation == 0);
                    }

                    ChildrenOutdated = (state.Flags & LiveWatchVariableStateFlags.ChildrenOutdated) != 0;
                    // Error nodes are always refreshable, whatever the flags say.
                    CanRefresh = ((state.Flags & LiveWatchVariableStateFlags.CanRefresh) != 0) || Node is ErrorLiveWatchNode;
                    Icon = state.Icon;
                }
            }

            /// <summary>
            /// The enum selection depends on the raw value, so it is re-notified together with
            /// StringValue.
            /// </summary>
            protected override void OnValueChanged(bool isSettingInitialValue = false)
            {
                base.OnValueChanged(isSettingInitialValue);
                OnPropertyChanged("SelectedEnumValue");
            }

            /// <summary>
            /// Runs off the GUI thread. Children are requested only while the row is not Hidden,
            /// can have children and is expanded. Any exception becomes an error state whose value
            /// is the message, so the GUI tick shows the error instead of the update loop failing.
            /// </summary>
            public void PerformPeriodicUpdatesFromBackgroundThread(bool bypassCache = false)
            {
                bool shouldUpdateChildren = _LoadState != LiveWatchNodeVisibility.Hidden &&
                    HasAnyCapability(LiveWatchCapabilities.CanHaveChildren) && !IsCollapsed;
                var ctx = new LiveWatchUpdateContext(shouldUpdateChildren ? LiveWatchUpdateMode.UpdateNodeWithChildren : LiveWatchUpdateMode.UpdateNodeOnly, bypassCache);
                try
                {
                    _PendingState = Node.UpdateState(ctx);
                }
                catch (Exception e)
                {
                    Logger.Instance.LogException(e, "failed to update "
                     + "Live Watch node (" + Text + ")");
                    _PendingState = new LiveWatchNodeState {Icon = LiveWatchNodeIcon.Error, Value = e.Message};
                }
            }

            protected override void OnLoadedOrUnloaded()
            {
                PropagateSuspensionState();
            }

            private void PropagateSuspensionState()
            {
                // A node counts as important when it is plotted, has a breakpoint or has at least
                // one label; this, the load state, the suspension and the expansion are all sent
                // to Node.
                var isImportant = Graph != null || Breakpoint != null || (_Labels?.Count ?? 0) > 0;
                var suspendState = new LiveWatchNodeSuspendState(_LoadState, IsSuspended, isImportant, !IsCollapsed);
                Node.SetSuspendState(suspendState);
            }

            /// <summary>
            /// Child rows share this host and have this row as parent; both trailing constructor
            /// arguments are null.
            /// </summary>
            LiveWatchNodeAdapter MakeChildNode(ILiveWatchNode node)
            {
                return new LiveWatchNodeAdapter(this, node, _Host, null, null);
            }

            void Gn_ChildrenLoaded(object sender, EventArgs e)
            {
                // Re-reads the children with the ProcessingDirectNodeGroup reason.
                RecreateChildren(LiveWatchChildrenRequestReason.ProcessingDirectNodeGroup);
            }

            /// <summary>
            /// Returns the adapters that survived, meaning those with the same node, so callers can
            /// recurse into them. A DynamicChildGroup whose WaitForChildren returns true gets an
            /// empty list and its rows are left untouched. When the new array equals
            /// _LastKnownChildren nothing is rebuilt and all current adapters are returned.
            /// Otherwise the lazy ChildProvider is removed and the rows are synchronized while row
            /// updating is held.
            /// </summary>
            private List<LiveWatchNodeAdapter> RecreateChildren(LiveWatchChildrenRequestReason reason, ILiveWatchNode[] childrenOverride = null)
            {
                List<LiveWatchNodeAdapter> existingNodesWithSameID = new List<LiveWatchNodeAdapter>();
                if (Node is DynamicChildGroup cpn && cpn.WaitForChildren())
                    return existingNodesWithSameID;

                // The child source is, in order of preference, the override, then GetChildren,
                // then an empty array, so a null from the node clears the rows.
                var children = childrenOverride ?? Node.GetChildren(reason) ?? new ILiveWatchNode[0];
                if (_LastKnownChildren != null && CollectionUtilities.ArraysEqual(_LastKnownChildren, children, null))
                    existingNodesWithSameID.AddRange(this.Nodes.OfType<LiveWatchNodeAdapter>());
                else
                {
                    _LastKnownChildren = children;
                    ChildProvider = null;
                    using (_Host.HoldRowUpdating())
                    {
                        existingNodesWithSameID.AddRange(SynchronizeNodes(children, Nodes, MakeChildNode));
                        if (Node is DynamicChildGroup groupedNodes)
                            _Host.OnDynamicChildGroupLoaded(groupedNodes.Owner, Nodes.OfType<LiveWatchNodeAdapter>().ToArray());
                    }
                }

                return existingNodesWithSameID;
            }

            /// <summary>
            /// Rebuilds the collection in the new order, reusing adapters keyed by their
            /// ILiveWatchNode. Example: old rows [A,B,C] and new nodes [C,D] give rows [C,D]; C is
            /// reused and returned, D is created, and A and B are disposed. A node listed twice
            /// reuses its adapter only the first time and gets a new one after that.
            /// </summary>
            public static List<LiveWatchNodeAdapter> SynchronizeNodes(ILiveWatchNode[] lowLevelNodes, GridNode.GridNodeCollection updatedNodeCollection, Func<ILiveWatchNode, LiveWatchNodeAdapter> createNode)
            {
                List<LiveWatchNodeAdapter> existingNodesWithSameID = new List<LiveWatchNodeAdapter>();
                try
                {
                    Dictionary<ILiveWatchNode, LiveWatchNodeAdapter> oldNodes = new Dictionary<ILiveWatchNode, LiveWatchNodeAdapter>();
                    foreach (var v in updatedNodeCollection.OfType<IDisposable>())
                    {
                        // Disposable rows that are not adapters cannot be reused and are disposed
                        // straight away.
                        if (v is LiveWatchNodeAdapter a)
                            oldNodes[a.Node] = a;
                        else
                            v.Dispose();
                    }

                    updatedNodeCollection.Clear();
                    foreach (var childNode in lowLevelNodes)
                    {
                        LiveWatchNodeAdapter adapter;
                        try
                        {
                            if (oldNodes.TryGetValue(childNode, out adapter) && adapter != null)
                            {
                                oldNodes.Remove(childNode);
                                existingNodesWithSameID.Add(adapter);
                            }
                            else
                                adapter = createNode(childNode);

                            updatedNodeCollection.Add(adapter);
                        }
                        catch (Exception childEx)
                        {
                            // A child that fails is replaced by an error row with the same ID and
                            // name, so the other children still load.
                            updatedNodeCollection.Add(createNode(new ErrorLiveWatchNode(childNode.UniqueID, childNode.Name, childEx)));
                        }
                    }

                    // Old adapters whose node is no longer listed are disposed, which also
                    // disposes their nodes, graphs and breakpoints.
                    foreach (var oldAdapter in oldNodes.Values)
                        oldAdapter.Dispose();
                }
                catch (Exception ex)
                {
                    // If the whole pass fails, the collection ends up holding a single error row.
                    updatedNodeCollection.Clear();
                    updatedNodeCollection.Add(createNode(new ErrorLiveWatchNode("[error]", "[error]", ex)));
                }

                return existingNodesWithSameID;
            }

            /// <summary>
            /// An editable error node is retried by asking the host to rebuild it from its ID and
            /// stored expression. A collapsed row drops its children and gets a lazy provider, so
            /// they load on the next expand. An expanded row rebuilds its children and then each
            /// reused child's children, so this refresh goes two levels deep.
            /// </summary>
            public void ReevaluateRecursively(LiveWatchChildrenRequestReason reason)
            {
                if (Node is ErrorLiveWatchNode && IsNameEditable && _Host.CanCreateVariblesManually)
                {
                    _Host.ReplaceNode(this, Node.UniqueID, _PreprocessedExpression);
                    return;
                }

                if (!HasAnyCapability(LiveWatchCapabilities.CanHaveChildren))
                    return;

                if (IsCollapsed)
                {
                    foreach (var v in this.Nodes.OfType<IDisposable>())
                        v.Dispose();
                    this.Nodes.Clear();
                    _LastKnownChildren = null;
                    ChildProvider = new ChildProvider(DynamicChildProviderImpl);
                }
                else
                {
                    foreach (var child in RecreateChildren(reason))
                        child.RecreateChildren(reason);
                }
            }

            /// <summary>
            /// Expansion is saved in the preferences and sent to Node, so both the host and the
            /// suspension state are updated.
            /// </summary>
            protected override void OnCollapsedOrExpanded(bool collapsed)
            {
                base.OnCollapsedOrExpanded(collapsed);
                _Host.MarkVariablesAsChanged();
                PropagateSuspensionState();
            }

            /// <summary>
            /// A null or empty filter shows everything. Under an active filter a non-searchable
            /// node is Hidden2; DirectMatch maps to Shown, ChildMatch to AncestorMatch and anything
            /// else to Hidden2.
            /// </summary>
            public GridNode.FilterResult NodeMatchesTextFilter(LiveWatchFilterRequest rq)
            {
                if (string.IsNullOrEmpty(rq?.Filter))
                    return GridNode.FilterResult.Shown;

                if (this.Node is ISearchableLiveWatchNode searchable)
                {
                    LiveWatchSearchResult r = searchable.MatchesFilter(rq);
                    return r == LiveWatchSearchResult.DirectMatch ? GridNode.FilterResult.Shown : r == LiveWatchSearchResult.ChildMatch ? GridNode.FilterResult.AncestorMatch : GridNode.FilterResult.Hidden2;
                }

                return GridNode.FilterResult.Hidden2;
            }

            public void ExpandMatchingNodesRecursively(LiveWatchFilterRequest rq, int level)
            {
                // The depth counts from the caller's starting level. Example: with
                // MaxAutoExpansionDepth 3 and a start at 0, levels 0, 1 and 2 are examined. A
                // non-searchable node stops the descent below it.
                if (this.Node is ISearchableLiveWatchNode searchable && level < HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.MaxAutoExpansionDepth)
                {
                    if (searchable.MatchesFilter(rq) == LiveWatchSearchResult.ChildMatch)
                        IsCollapsed = false;

                    foreach (var c in this.Nodes.OfType<LiveWatchNodeAdapter>())
                        c.ExpandMatchingNodesRecursively(rq, level + 1);
                }
            }

            public LiveWatchEnumValue[] EnumValues { get; }

            public LiveWatchEnumValue SelectedEnumValue
            {
                get
                {
                    // With no raw value the default entry is returned. Otherwise the dictionary is
                    // tried, then the selected formatter's text, then the decimal value. Example:
                    // raw value 7, absent from the dictionary and with no formatter, yields an
                    // entry with the text "7".
                    var variable = (Node as IScalarLiveWatchNode)?.RawValue ?? default(LiveVariableValue);
                    if (variable.Value == null)
                        return default(LiveWatchEnumValue);
                    if (_EnumValueDict != null && _EnumValueDict.TryGetValue(variable.ToUlong(), out var matchingValue))
                        return matchingValue;
                    var textValue = (Node as IScalarLiveWatchNode)?.SelectedFormatter?.FormatValue(variable.Value);
                    if (textValue == null)
                        textValue = variable.ToUlong().ToString();
                    return new LiveWatchEnumValue(textValue, variable);
                }
                set
                {
                    // A failure is shown in a dialog; OnValueChanged still runs, so the row is
                    // highlighted and both value properties are re-notified.
                    try
                    {
                        (Node as IScalarLiveWatchNode)?.SetEnumValue(value);
                    }
                    catch (Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                    }
                    OnValueChanged();
                }
            }

            public override bool HasBreakpoint
            {
                get { return Breakpoint != null; }
            }

            public override bool CanHaveBreakpoint
            {
                get { return HasAnyCapability(LiveWatchCapabilities.CanSetBreakpoint) && Node is IScalarLiveWatchNode;  }
            }

            public BreakpointHandle Breakpoint
            {
                get { return _Breakpoint; }
                // Assigning a new handle disposes the old one, and null removes the breakpoint;
                // suspension is re-sent because a breakpoint makes the node important.
                set
                {
                    if (_Breakpoint == value)
                        return;

                    _Breakpoint?.Dispose();
                    _Breakpoint = value;
                    OnPropertyChanged("Breakpoint");
                    OnPropertyChanged("HasBreakpoint");
                    PropagateSuspensionState();
                    _Host.MarkVariablesAsChanged();
                }
            }

            /// <summary>
            /// Creating the wrapper puts the row into breakpoint-editing mode until its popup
            /// closes.
            /// </summary>
            public LiveWatchToolControl.IBreakpointEditingContext MakeBreakpointContext()
            {
                return new BreakpointSettingsWrapper(this);
            }

            public override bool CanGoToDefinition => _Location.File != null;

            public override bool CanGoToMemory => _Location.Address.HasValue;

            public void GoToDefinition()
            {
                // The line passed is the zero-based one from the location, and the column is -1.
                if (_Location.File != null)
                    HostHelpers.AppServices.ProjectRegistry.OpenFile(_Location.File, _Location.ZeroBasedLine, -1, ExportFlags.TextOnly);
            }

            public bool MatchesSourceFile(string fn)
            {
                // False when either path is null; otherwise the comparison is left to
                // PathUtils.PathEquals.
                return _Location.File != null && fn != null && PathUtils.PathEquals(_Location.File, fn);
            }

            public void GoToMemory()
            {
                // Without an address nothing happens; if the memory window cannot be shown an
                // exception is thrown.
                if (!_Location.Address.HasValue)
                    return;

                var mb = HostHelpers.AppServices.ProjectRegistry.ShowAdvancedMemoryWindow(0);
                if (mb == null)
                    throw new Exception("Failed to open memory window");

                mb.UseLiveEngine = true;
                mb.GoToAddress(_Location.Address.Value);
            }

            public void SetMemoryBreakpoint()
            {
                if (!_Location.Address.HasValue)
                    return;
                HostHelpers.AppServices.ProjectRegistry.SetBreakpointAtAddress(_Location.Address.Value);
            }

            /// <summary>
            /// For nodes that can have children, the children are built and expanded at once only
            /// when the preferences say expanded and the entry point is already reached; otherwise
            /// a lazy provider is installed and the row starts collapsed. Then suspension is sent,
            /// the stored formatter is restored by ID (an unknown ID is ignored), and entry-point
            /// actions run if they are due.
            /// </summary>
            void ApplyImmediatePreferences()
            {
                if (HasAnyCapability(LiveWatchCapabilities.CanHaveChildren))
                {
                    if (!_PersistentSettings.ChildrenCollapsed && _Host.EntryPointReached)
                    {
                        this.RecreateChildren(LiveWatchChildrenRequestReason.NodeCreatedExpanded);
                        IsCollapsed = false;
                    }
                    else
                    {
                        ChildProvider = new ChildProvider(DynamicChildProviderImpl);
                        IsCollapsed = true;
                    }
                }

                PropagateSuspensionState();

                if (Node is IScalarLiveWatchNode scalar && _PersistentSettings.SelectedFormattter != null)
                {
                    var f = scalar.SupportedFormatters?.FirstOrDefault((item) => item.ID == _PersistentSettings.SelectedFormattter);
                    if (f != null)
                        scalar.SelectedFormatter = f;
                }

                if (_Host.EntryPointReached)
                    OnEntryPointReached();
            }

            /// <summary>
            /// Lazy child-provider callback that builds the children on first expand.
            /// </summary>
            void DynamicChildProviderImpl(GridNode node)
            {
                RecreateChildren(LiveWatchChildrenRequestReason.NodeExpandedExplicitly);
            }

            /// <summary>
            /// Restores the state that needs a running target from the preferences: expansion,
            /// plotting when allowed, and an enabled breakpoint condition when breakpoints are
            /// allowed.
            /// </summary>
            public override void OnEntryPointReached()
            {
                base.OnEntryPointReached();
                if (!_PersistentSettings.ChildrenCollapsed && HasAnyCapability(LiveWatchCapabilities.CanHaveChildren))
                    IsCollapsed = false;

                if (Node is IScalarLiveWatchNode scalar)
                {
                    if (_PersistentSettings.IsPlotting && HasAnyCapability(LiveWatchCapabilities.CanPlotValue))
                        StartPlotting();
                    if (_PersistentSettings.BreakpointCondition.Enabled && HasAnyCapability(LiveWatchCapabilities.CanSetBreakpoint))
                        Breakpoint = _Host?.BreakpointController.SetBreakpoint(scalar, _PersistentSettings.BreakpointCondition);
                }
            }

            /// <summary>
            /// Each check returns false on the first setting that differs from the default. The
            /// stored IsSuspended flag is the inverse of the IsSuspended property, so the default
            /// expects it to be true. The collapse default depends on whether the row has a parent
            /// adapter. A formatter is default when none is stored or it equals _DefaultType.
            /// </summary>
            bool IsDefaultSettings()
            {
                if (_PersistentSettings.BreakpointCondition.Enabled)
                    return false;
                if (!_PersistentSettings.IsSuspended)
                    return false;
                if (_PersistentSettings.FormattedValue != null)
                    return false;
                if (HasAnyCapability(LiveWatchCapabilities.CanHaveChildren) && _PersistentSettings.ChildrenCollapsed != _Host.IsDefaultCollapsed(this.ParentAdapter != null))
                    return false;
                if (_PersistentSettings.IsPlotting)
                    return false;
                if (_PersistentSettings.IsFavorite)
                    return false;
                if (_PersistentSettings.SelectedFormattter != null && _PersistentSettings.SelectedFormattter != _DefaultType)
                    return false;
                return true;
            }

            /// <summary>
            /// Copies the live values into the preferences first, so the default check sees current
            /// state. Suspension, favorite and the breakpoint condition are already written by
            /// their own setters. Returns the same preferences object, or null when it is default
            /// and the caller asked for that.
            /// </summary>
            public override NodePreferences BuildPreferences(bool returnNullIfDefault)
            {
                _PersistentSettings.UniqueID = this.Node.UniqueID;
                _PersistentSettings.FormattedValue = this._PreprocessedExpression;
                _PersistentSettings.SelectedFormattter = (this.Node as IScalarLiveWatchNode)?.SelectedFormatter?.ID;
                _PersistentSettings.IsPlotting = this.Graph != null;
                _PersistentSettings.ChildrenCollapsed = IsCollapsed;
                if (returnNullIfDefault && IsDefaultSettings())
                    return null;
                return _PersistentSettings;
            }

            /// <summary>
            /// Backs the breakpoint editor popup: it edits the condition, then writes it to the
            /// preferences and re-creates the breakpoint when the popup closes.
            /// </summary>
            public class BreakpointSettingsWrapper : NotifyPropertyChangedImpl, LiveWatchToolControl.IBreakpointEditingContext
            {
                ScalarCondition _Settings;
                ScalarCondition _InitialSettings;
                readonly LiveWatchNodeAdapter _Node;

                public bool HasBreakpoint
                {
                    get { return _Settings.Enabled; }
                    set { _Settings.Enabled = value; OnPropertyChanged("HasBreakpoint"); }
                }

                public ScalarComparisonMode Mode
                {
                    get { return _Settings.ComparisonMode; }
                    set { _Settings.ComparisonMode = value; OnPropertyChanged("Mode"); }
                }

                public string Argument
                {
                    get { return _Settings.Value; }
                    set { _Settings.Value = value; OnPropertyChanged("Argument"); }
                }

                /// <summary>
                /// A condition that is both disabled and empty is switched on, so a fresh editor
                /// opens enabled; the starting condition is kept for the change check on close.
                /// </summary>
                public BreakpointSettingsWrapper(LiveWatchNodeAdapter node)
                {
                    _Node = node;
                    _Node.IsEditingBreakpoint = true;
                    _Settings = node._PersistentSettings.BreakpointCondition;
                    if (!_Settings.Enabled && string.IsNullOrEmpty(_Settings.Value))
                        _Settings.Enabled = true;
                    _InitialSettings = _Settings;
                }

                public string VariableName => _Node.Text;

                /// <summary>
                /// Detaches itself from the popup first. An empty value disables the condition. The
                /// condition is then stored and the breakpoint re-created through the Breakpoint
                /// setter, which disposes the old one (a missing controller leaves none). The host
                /// is marked changed only when the condition differs from the starting one.
                /// </summary>
                public void OnPopupClosed(object sender, EventArgs e)
                {
                    if (sender is Popup popup)
                        popup.Closed -= OnPopupClosed;
                    try
                    {
                        if (string.IsNullOrEmpty(_Settings.Value))
                            _Settings.Enabled = false;
                        _Node._PersistentSettings.BreakpointCondition = _Settings;
                        _Node.Breakpoint = _Node._Host.BreakpointController?.SetBreakpoint(_Node.Node as IScalarLiveWatchNode, _Settings);
                        _Node.IsEditingBreakpoint = false;
                        if (!_Settings.Equals(_InitialSettings))
                            _Node._Host.MarkVariablesAsChanged();
                    }
                    catch (Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Base of every row: it holds the host, the visibility state and the preferences, and
        /// provides change notification, recently-changed highlighting, outdated-flag propagation
        /// and recursive disposal.
        /// </summary>
        public abstract class NodeBase : GridNode, INotifyPropertyChanged, IDisposable
        {
            protected readonly LiveWatchHost _Host;
            /// <summary>
            /// Starts Hidden; while Hidden, the background update does not request children.
            /// </summary>
            protected LiveWatchNodeVisibility _LoadState = LiveWatchNodeVisibility.Hidden;
            protected readonly NodePreferences _PersistentSettings;

            public abstract string Name { get; set; }

            /// <summary>
            /// Hides the GridNode event with 'new'; OnPropertyChanged raises only this one.
            /// </summary>
            public new event PropertyChangedEventHandler PropertyChanged;

            public NodeBase(LiveWatchHost host, string text, NodePreferences configuration) : base(text)
            {
                // A null configuration is replaced by fresh preferences, so _PersistentSettings is
                // never null.
                _PersistentSettings = configuration ?? new NodePreferences();
                _Host = host;
            }

            protected void OnPropertyChanged(string name)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                // IsSuspended changes also notify the parent adapter, so its aggregated state can
                // be recomputed.
                if (name == "IsSuspended" && this.Parent is LiveWatchNodeAdapter child)
                    child.OnChildSuspendStateChanged();
            }

            private DateTime _LastChangeTime;

            /// <summary>
            /// The row stays flagged while less than the configured number of milliseconds has
            /// passed since the last change; a timeout of zero or less disables the flag. Example:
            /// with a 2000 ms timeout, a change 1500 ms ago gives true and one 2500 ms ago gives
            /// false.
            /// </summary>
            void UpdateRecentlyChangedFlag()
            {
                var timeout = HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.RecentlyChangedTimeout;
                if (timeout > 0)
                {
                    if ((DateTime.Now - _LastChangeTime).TotalMilliseconds < timeout)
                    {
                        IsRecentlyChanged = true;
                        return;
                    }
                }
                IsRecentlyChanged = false;
            }

            protected virtual void OnValueChanged(bool isSettingInitialValue = false)
            {
                // Initial values leave the change time alone, so they are not highlighted.
                if (!isSettingInitialValue)
                {
                    _LastChangeTime = DateTime.Now;
                    UpdateRecentlyChangedFlag();
                }
                OnPropertyChanged("StringValue");
            }

            public virtual void PerformPeriodicUpdatesFromGUIThread()
            {
                // Called on each GUI tick so that the highlight expires once the timeout has
                // passed.
                UpdateRecentlyChangedFlag();
            }

            public virtual bool IsNameEditable => false;
            public virtual bool IsValueEditable => false;
            public virtual bool HasBreakpoint => false;
            public virtual bool CanHaveBreakpoint => false;
            public virtual SolidColorBrush GraphBrush => null;
            public virtual bool IsPlaceholder => false;
            public virtual bool CanGoToDefinition => false;

            public virtual bool CanGoToMemory => false;

            /// <summary>
            /// By default a row can be plotted exactly when it can take a breakpoint.
            /// </summary>
            public virtual bool CanHaveGraph => CanHaveBreakpoint;

            private bool _IsEditingBreakpoint;

            public bool IsEditingBreakpoint
            {
                get { return _IsEditingBreakpoint; }
                // Raises both names, since the negated property is bound separately.
                protected set { _IsEditingBreakpoint = value; OnPropertyChanged("IsEditingBreakpoint"); OnPropertyChanged("IsNotEditingBreakpoint"); }
            }

            public bool IsNotEditingBreakpoint
            {
                get { return !_IsEditingBreakpoint; }
            }

            public virtual bool IsSuspended
            {
                // The stored flag holds the inverse of this property: the property is true exactly
                // when the stored flag is false.
                get { return !_PersistentSettings.IsSuspended; }
                set
                {
                    _PersistentSettings.IsSuspended = !value;
                    OnPropertyChanged("IsSuspended");
                    _Host.MarkVariablesAsChanged();
                }
            }

            public bool IsFavorite
            {
                get { return _PersistentSettings.IsFavorite; }
                set
                {
                    _PersistentSettings.IsFavorite = value;
                    OnPropertyChanged("IsFavorite");
                    _Host.MarkVariablesAsChanged();
                }
            }

            private bool _ChildrenOutdated;
            public bool ChildrenOutdated
            {
                get { return _ChildrenOutdated; }
                // A change also notifies every descendant, whose IsOutdatedByParent depends on it.
                protected set
                {
                    if (_ChildrenOutdated == value)
                        return;
                    _ChildrenOutdated = value;
                    OnPropertyChanged("ChildrenOutdated");
                    PropagateOutdatedFlag();
                }
            }

            private bool _CanRefresh;
            public bool CanRefresh
            {
                get { return _CanRefresh; }
                protected set
                {
                    if (_CanRefresh == value)
                        return;
                    _CanRefresh = value;
                    OnPropertyChanged("CanRefresh");
                }
            }

            private LiveWatchNodeIcon _Icon;
            public LiveWatchNodeIcon Icon
            {
                get { return _Icon; }
                set
                {
                    if (_Icon == value)
                        return;
                    _Icon = value;
                    OnPropertyChanged("Icon");
                }
            }

            public virtual bool IsOutdatedByParent
            {
                // Walks up the parents recursively; true when any ancestor has ChildrenOutdated
                // set.
                get { return (Parent as NodeBase)?.ChildrenOutdated == true || (Parent as NodeBase)?.IsOutdatedByParent == true; } 
            }

            /// <summary>
            /// Raises both names on this row and on every descendant, so all bound rows re-read
            /// them.
            /// </summary>
            public void PropagateOutdatedFlag()
            {
                OnPropertyChanged("ChildrenOutdated");
                OnPropertyChanged("IsOutdatedByParent");
                foreach (var child in this.Nodes.OfType<NodeBase>())
                    child.PropagateOutdatedFlag();
            }

            public virtual bool CanSuspend => false;

            bool _IsRecentlyChanged;

            public bool IsRecentlyChanged
            {
                get { return _IsRecentlyChanged; }
                private set
                {
                    if (_IsRecentlyChanged == value)
                        return;
                    _IsRecentlyChanged = value;
                    OnPropertyChanged("IsRecentlyChanged");
                }
            }

            public virtual string FormattedAddress
            {
                get { return null; }
            }

            public virtual string RawType
            {
                get { return null; }
            }

            public virtual string StringValue
            {
                get { return null; }
                set { OnPropertyChanged("StringValue"); }
            }

            public virtual ScalarVariableType ScalarType
            {
                get { return ScalarVariableType.Invalid; }
                set { OnPropertyChanged("HasBreakpoint"); }
            }

            /// <summary>
            /// Repeating the same state does nothing; a change runs the load hook.
            /// </summary>
            public void UpdateLoadState(LiveWatchNodeVisibility state)
            {
                if (_LoadState == state)
                    return;

                _LoadState = state;
                OnLoadedOrUnloaded();
            }

            /// <summary>
            /// Becoming Loaded runs a GUI tick at once; LiveWatchNodeAdapter overrides this without
            /// calling the base and sends its suspension state instead.
            /// </summary>
            protected virtual void OnLoadedOrUnloaded()
            {
                if (_LoadState == LiveWatchNodeVisibility.Loaded)
                    PerformPeriodicUpdatesFromGUIThread();
            }

            private int _Disposed;

            protected virtual void DoDispose()
            {

            }

            /// <summary>
            /// Runs once, guarded by Interlocked. Child rows are disposed before this row's
            /// DoDispose, and exceptions from DoDispose are swallowed.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _Disposed, 1) != 0)
                    return;
                foreach (var child in this.Nodes.OfType<NodeBase>())
                    child.Dispose();
                try
                {
                    DoDispose();
                }
                catch { }
            }

            public virtual NodePreferences BuildPreferences(bool returnNullIfDefault)
            {
                // Rows without their own settings contribute nothing to the saved preferences.
                return null;
            }

            public virtual void OnEntryPointReached()
            {
            }
        }

        /// <summary>
        /// A row backed by an IPinnedVariable, whose name, when editable, is changed by having the
        /// host replace the row.
        /// </summary>
        public class PossiblyEditableNode : NodeBase
        {
            protected readonly IPinnedVariable _PinnedVariable;

            public override bool IsNameEditable { get; }

            public PossiblyEditableNode(IPinnedVariable variable, LiveWatchHost host, string text, bool isNameEditable, NodePreferences configuration) : base(host, text, configuration)
            {
                _PinnedVariable = variable;
                this.IsNameEditable = isNameEditable;
            }

            public override bool CanGoToDefinition => _PinnedVariable?.SourceLocation.File != null;

            public override string Name
            {
                get { return this.Text; }
                set
                {
                    if (this.Text == value || !IsNameEditable)
                        return;

                    _Host.ReplaceNode(this, value, null);
                    OnPropertyChanged("Name");
                }
            }

            /// <summary>
            /// Null when the row has no pinned variable.
            /// </summary>
            public ulong? RawAddress => _PinnedVariable?.Address;

            public void GoToDefinition()
            {
                // Opens the source file at the location's Line value, with column -1.
                var loc = _PinnedVariable.SourceLocation;
                if (loc.File != null)
                    HostHelpers.AppServices.ProjectRegistry.OpenFile(loc.File, loc.Line, -1, ExportFlags.TextOnly);
            }

            public void GoToMemory()
            {
                // Without a pinned variable nothing happens; if the memory window cannot be shown
                // an exception is thrown.
                if (_PinnedVariable == null)
                    return;

                var mb = HostHelpers.AppServices.ProjectRegistry.ShowAdvancedMemoryWindow(0);
                if (mb == null)
                    throw new Exception("Failed to open memory window");

                mb.UseLiveEngine = true;
                mb.GoToAddress(_PinnedVariable.Address);
            }
        }

        /// <summary>
        /// An empty entry row with no variable and an editable name; it reports null as its name so
        /// the row displays blank.
        /// </summary>
        public class VariablePlaceholder : PossiblyEditableNode
        {
            public VariablePlaceholder(LiveWatchHost host) : base(null, host, "", true, new NodePreferences())
            {
            }

            public override string Name
            {
                get { return null; }
                // Text is "", so an empty entry is ignored and any other text makes the host
                // replace the placeholder.
                set { base.Name = value; }
            }

            public override bool IsPlaceholder
            {
                get
                {
                    return true;
                }
            }
        }
    }
}
