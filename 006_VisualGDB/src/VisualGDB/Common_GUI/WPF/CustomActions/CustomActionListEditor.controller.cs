/*
 * Holds the editable state behind the action list editor: an observable list of wrappers around
 * action objects, which it converts to and from a CustomActionList. Every wrapper edit and every
 * collection change raises ActionsChanged, and the hosting control uses that event to push a fresh
 * list out. Wrappers for external list references load the referenced file when expanded, using
 * the two delegates the host must assign. They keep user edits in an unsaved-file store until
 * those edits are saved. Each wrapper also carries its own drag highlight state, so item templates
 * can bind to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
    public partial class CustomActionListEditor
    {
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            /// <summary>
            /// Both delegates are assigned by the hosting editor. The external-list wrappers invoke
            /// them without a null check, so they must be set before any reference is expanded or
            /// edited. ProvideUnsavedFileManager may still return null, and callers allow for that.
            /// </summary>
            public Func<string, string> ResolveRelativePropertySheet;
            public Func<UnsavedFileManager> ProvideUnsavedFileManager;

            /// <summary>
            /// Single funnel for wrapper edits. Any change inside a wrapper raises the same
            /// ActionsChanged event as a change to the collection itself.
            /// </summary>
            private void OnActionEdited(ActionWrapper actionWrapper)
            {
                ActionsChanged?.Invoke();
            }

            /// <summary>
            /// Adding, removing or inserting wrappers raises ActionsChanged through the
            /// CollectionChanged handler, so drag moves and pastes are reported without extra
            /// calls.
            /// </summary>
            public ObservableCollection<ActionWrapper> Actions { get; } = new ObservableCollection<ActionWrapper>();

            public ControllerImpl()
            {
                Actions.CollectionChanged += Actions_CollectionChanged;
            }

            private void Actions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                ActionsChanged?.Invoke();
            }

            public event Action ActionsChanged;

            /// <summary>
            /// Rebuilds every wrapper from the given list. Clear and each Add raise ActionsChanged,
            /// so the host must guard against re-entering while it applies an external list.
            /// </summary>
            public void SetRawActions(CustomActionList actions)
            {
                Actions.Clear();
                foreach (var action in actions.EnsureNotNull())
                    Actions.Add(MakeActionWrapper(action));
            }

            /// <summary>
            /// Builds a new list on every call, holding the same action objects as the wrappers.
            /// Wrappers whose Action is null are left out.
            /// </summary>
            public CustomActionList ToActionList()
            {
                CustomActionList result = new CustomActionList();
                foreach (var w in Actions)
                    if (w.Action != null)
                        result.Add(w.Action);
                return result;
            }

            /// <summary>
            /// New actions are added expanded so their settings are open right away.
            /// </summary>
            public void AddAction(CustomActionBase action)
            {
                Actions.Add(MakeActionWrapper(action, true));
            }

            public string CustomActionListFilter => "VisualKernel Custom Action List Files|*.vkrnlxactions";

            /// <summary>
            /// Reference actions get the specialised wrapper that loads the referenced file. That
            /// wrapper is always created collapsed, whatever expand says.
            /// </summary>
            public ActionWrapper MakeActionWrapper(CustomActionBase action, bool expand = false)
            {
                if (action is ExternalActionListReference r)
                    return new ExternalActionListWrapper(this, r);
                return new ActionWrapper(this, action, expand);
            }

            public bool ShowLegacyActions => false;

            /// <summary>
            /// Binding wrapper for one action, adding UI-only state (expanded, drag highlight) that
            /// is not stored in the action.
            /// </summary>
            public class ActionWrapper : NotifyPropertyChangedImpl
            {
                private CustomActionBase _Action;
                protected readonly ControllerImpl _Controller;

                public string ActionType => _Action?.GetType()?.Name;
                public virtual bool IsActionListReference => false;

                public ActionWrapper(ControllerImpl controller, CustomActionBase action, bool expand)
                {
                    _Controller = controller;
                    _Action = action;
                    _IsExpanded = expand;
                    // Reports the edit as soon as the wrapper exists, so ActionsChanged fires even
                    // before the wrapper is placed in Actions.
                    _Controller.OnActionEdited(this);
                }

                private bool _IsExpanded;
                public DragHighlight HighlightMode { get; private set; }

                public void SetDragHighlight(DragHighlight value)
                {
                    HighlightMode = value;
                    OnPropertyChanged(nameof(HighlightMode));
                }

                public virtual bool IsExpanded
                {
                    get => _IsExpanded;
                    set {
                        _IsExpanded = value;
                        OnPropertyChanged(nameof(IsExpanded));
                    }
                }

                public CustomActionBase Action
                {
                    get => _Action;
                    set
                    {
                        // Replacing an action carries over the skip flag, so an action that was
                        // skipped stays skipped after being swapped for a new object.
                        if (value != null && _Action != null)
                            value.SkipWhenRunningCommandList = _Action.SkipWhenRunningCommandList;
                        _Action = value;
                        OnPropertyChanged(nameof(Action));
                        OnPropertyChanged(nameof(Summary));
                        _Controller.OnActionEdited(this);
                    }
                }

                public string Summary => Action?.ToString();

                /// <summary>
                /// With no action, this reads false and the setter stores nothing, but it still
                /// reports an edit and a property change.
                /// </summary>
                public bool IsSkipped
                {
                    get => Action?.SkipWhenRunningCommandList ?? false;
                    set
                    {
                        if (Action != null)
                            Action.SkipWhenRunningCommandList = value;
                        _Controller.OnActionEdited(this);
                        OnPropertyChanged(nameof(IsSkipped));
                    }
                }

                public void ToggleSkipFlag()
                {
                    IsSkipped = !IsSkipped;
                }

                public void ToggleExpanded()
                {
                    IsExpanded = !IsExpanded;
                }
            }

            /// <summary>
            /// Marks which edge of the hovered item shows the drop marker. The drop handler inserts
            /// before the item for Top and after it for Bottom.
            /// </summary>
            public enum DragHighlight
            {
                None,
                Top,
                Bottom
            }

            /// <summary>
            /// Wraps a reference to an action list stored in a separate file. _ActionList holds the
            /// loaded contents, and _LoadedPath is non-null only after a successful load. IsUnsaved
            /// records edits made since that load.
            /// </summary>
            public class ExternalActionListWrapper : ActionWrapper
            {
                readonly ExternalActionListReference _Action;
                bool IsUnsaved { get; set; }
                public override bool IsActionListReference => true;
                CustomActionList _ActionList;
                string _LoadedPath;
                string _Error;
                /// <summary>
                /// True only for a loaded but empty list. If nothing is loaded (null), the hint is
                /// hidden.
                /// </summary>
                public bool ShowDropHint => _ActionList?.Count == 0;

                public CustomActionList ActionList
                {
                    get { return _ActionList; }
                    set { SetActionList(value, false); }
                }

                /// <summary>
                /// The base constructor runs before the null check, so a null reference throws only
                /// after the base wrapper has already reported an edit.
                /// </summary>
                public ExternalActionListWrapper(ControllerImpl controller, ExternalActionListReference action) : base(controller, action, false)
                {
                    _Action = action ?? throw new Exception("Invalid action list reference");
                }

                /// <summary>
                /// Turning the condition on creates a fresh empty condition, and turning it off
                /// discards it. Both dependent text properties are refreshed because their values
                /// come from that object.
                /// </summary>
                public bool HasCondition
                {
                    get { return _Action.Condition != null; }
                    set
                    {
                        if (value == HasCondition)
                            return;
                        if (value)
                            _Action.Condition = new CustomActionCondition();
                        else
                            _Action.Condition = null;
                        _Controller.OnActionEdited(this);
                        OnPropertyChanged(nameof(HasCondition));
                        OnPropertyChanged(nameof(ConditionValue));
                        OnPropertyChanged(nameof(ConditionalExpression));
                    }
                }

                public string ConditionalExpression
                {
                    get => _Action?.Condition?.Expression;
                    set
                    {
                        // Without a condition the typed value is dropped, yet the edit is still
                        // reported.
                        var c = _Action?.Condition;
                        if (c != null)
                            c.Expression = value;
                        _Controller.OnActionEdited(this);
                        OnPropertyChanged(nameof(ConditionalExpression));
                    }
                }

                public string ConditionValue
                {
                    get => _Action?.Condition?.Value;
                    set
                    {
                        var c = _Action?.Condition;
                        if (c != null)
                            c.Value = value;
                        _Controller.OnActionEdited(this);
                        OnPropertyChanged(nameof(ConditionValue));
                    }
                }

                /// <summary>
                /// loadingFromFile separates a load from a user edit. Only a user edit is reported
                /// to the controller. If a file is loaded, a user edit also stores the new contents
                /// in the unsaved-file store under that path instead of writing the file.
                /// </summary>
                void SetActionList(CustomActionList value, bool loadingFromFile)
                {
                    _ActionList = value;
                    OnPropertyChanged(nameof(ActionList));
                    OnPropertyChanged(nameof(ShowDropHint));
                    if (!loadingFromFile)
                    {
                        _Controller.OnActionEdited(this);
                        if (_LoadedPath != null)
                            _Controller.ProvideUnsavedFileManager()?.Set(_LoadedPath, new ReusableCustomActionList { Actions = value });
                    }
                    // Set in both cases; the loader clears it again right after calling this.
                    IsUnsaved = true;
                }

                public string RelativePath
                {
                    get { return _Action.RelativePath; }
                    // Switching files first offers to save pending edits to the old file. It then
                    // drops the loaded state and collapses the item, so the new path is loaded
                    // only when the item is expanded again.
                    set
                    {
                        if (value == _Action.RelativePath)
                            return;
                        if (IsUnsaved && _LoadedPath != null && ActionList != null)
                        {
                            if (MessageDialogs.AskYesNo($"Save {_LoadedPath}?"))
                            {
                                XmlTools.SaveObject(new ReusableCustomActionList { Actions = ActionList }, _LoadedPath);
                                // After an explicit save, the unsaved copy is discarded so a later
                                // load reads the file from disk.
                                _Controller.ProvideUnsavedFileManager()?.Remove(_LoadedPath);
                            }
                        }

                        _Action.RelativePath = value;
                        _LoadedPath = null;
                        // Collapsing here does not reload, because InstantiateListIfNeeded returns
                        // early when collapsed.
                        IsExpanded = false;
                        IsUnsaved = false;
                        _Controller.OnActionEdited(this);
                        OnPropertyChanged(nameof(RelativePath));
                        // Goes through SetActionList, so the nested list is cleared and an edit is
                        // reported. _LoadedPath is already null, so nothing is stored as unsaved.
                        ActionList = null;
                    }
                }

                /// <summary>
                /// Expanding triggers a load of the referenced file. Collapsing only changes the
                /// flag and keeps the loaded list.
                /// </summary>
                public override bool IsExpanded
                {
                    get { return base.IsExpanded; }
                    set
                    {
                        base.IsExpanded = value;
                        InstantiateListIfNeeded();
                    }
                }

                public string Error
                {
                    get => _Error;
                    set
                    {
                        _Error = value;
                        OnPropertyChanged(nameof(Error));
                    }
                }

                /// <summary>
                /// Set by the nested editor's Loaded handler in the host, so commands and selection
                /// clearing can reach the nested list.
                /// </summary>
                public CustomActionListEditor Editor
                {
                    get; set;
                }

                /// <summary>
                /// Resolves RelativePath through the host. It prefers a pending unsaved copy for
                /// that path over the file on disk. Any failure becomes the Error text and leaves
                /// the list empty.
                /// </summary>
                void InstantiateListIfNeeded()
                {
                    if (!IsExpanded)
                        return;

                    try
                    {
                        if (string.IsNullOrEmpty(RelativePath))
                            throw new Exception("Please choose an existing action list file, or create a new one");
                        Error = null;
                        var resolvedPath = _Controller.ResolveRelativePropertySheet(RelativePath);
                        if (!File.Exists(resolvedPath))
                            throw new Exception($"{resolvedPath} does not exist");

                        var list = _Controller.ProvideUnsavedFileManager()?.Get<ReusableCustomActionList>(resolvedPath)?.Actions ?? XmlTools.LoadObject<ReusableCustomActionList>(resolvedPath).Actions;
                        SetActionList(list, true);
                        // _LoadedPath is set only after SetActionList, and IsUnsaved is reset
                        // because SetActionList always sets it.
                        _LoadedPath = resolvedPath;
                        IsUnsaved = false;
                    }
                    catch (Exception ex)
                    {
                        Error = ex.Message;
                        // Clearing _LoadedPath before ActionList = null stops the empty list from
                        // being stored as unsaved content for the path that failed.
                        _LoadedPath = null;
                        ActionList = null;
                    }
                }
            }
        }
    }
}
