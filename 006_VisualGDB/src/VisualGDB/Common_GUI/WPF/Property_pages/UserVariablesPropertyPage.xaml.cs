/*
 * Edits the project's user-defined build variables. ImportSettings wraps each stored variable in a
 * BuildVariableWrapper that holds a clone, keeps the full list in _AllVariables and pushes it into
 * the filterable Variables view; creating and deleting change that list and push it again. Every
 * wrapper setter writes to its clone and makes the controller raise SettingsChanged.
 * ExportSettings copies the clones into the project settings and also passes the promoted
 * variables to a pending toolchain payload. TryUpdateProjectContext must run before export,
 * because export reads the stored context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Properties;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
    /// <summary>
    /// Interaction logic for UserVariablesPropertyPage.xaml
    /// </summary>
    internal partial class UserVariablesPropertyPage : UserControl
    {
        public UserVariablesPropertyPage()
        {
            Controller = new ControllerImpl(this);
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }

        /// <summary>
        /// The Delete key removes every selected variable, not just the focused one.
        /// </summary>
        private void ListView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                Controller.DeleteItems(lstItems.SelectedItems.OfType<ControllerImpl.BuildVariableWrapper>());
        }

        private void RevertToDefault_Click(object sender, RoutedEventArgs e)
        {
            // Each selected variable loses its per-user override, through the EffectiveValue
            // setter with null.
            foreach (var t in lstItems.SelectedItems.OfType<ControllerImpl.BuildVariableWrapper>())
                t.ResetToDefaultValue();
        }

        private void CreateNewVariable_Click(object sender, RoutedEventArgs e)
        {
            // The new variable is selected and edit mode is on, so the name box shows it;
            // selecting all its text lets typing replace the default name.
            Controller.CreateNewVariable();
            txtVarName.Focus();
            txtVarName.SelectAll();
        }

        private void DeleteVariable_Click(object sender, RoutedEventArgs e)
        {
            Controller.DeleteItems(lstItems.SelectedItems.OfType<ControllerImpl.BuildVariableWrapper>());
        }

        private void OpenEditView_Click(object sender, RoutedEventArgs e)
        {
            Controller.IsEditMode = true;
        }

        private void OpenSummaryView_Click(object sender, RoutedEventArgs e)
        {
            Controller.IsEditMode = false;
        }

        public class ControllerImpl : NotifyPropertyChangedImpl, IWpfHost, IPropertyPage
        {
            private ProjectContext3 _ProjectContext;
            private BuildVariableWrapper _SelectedVariable;
            private List<BuildVariableWrapper> _AllVariables;
            private bool _ShowRedefinedVariablesOnly;
            private bool _IsEditMode;

            public ControllerImpl(UIElement control)
            {
                WPFControl = control;
                // The text filter matches a variable's name or effective value. ItemPredicate,
                // when ShowRedefinedVariablesOnly is set, also hides variables that have no
                // per-user override.
                Variables = new FilterableCollection<BuildVariableWrapper, BuildVariableWrapper>(
                    (v, f) => v.MatchesFilter(f),
                    null)
                {
                    ItemPredicate = v => !ShowRedefinedVariablesOnly || v.IsRedefinedForCurrentUser
                };
            }

            public string ProductName => "VisualKernel";
            public string UserName => Environment.UserName;

            /// <summary>
            /// The argument is not used: any edit to any variable is reported as one unflagged
            /// settings change.
            /// </summary>
            private void OnVariablePropertyChanged(BuildVariableWrapper v)
            {
                SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
            }

            public FilterableCollection<BuildVariableWrapper, BuildVariableWrapper> Variables { get; }
            public BuildVariableWrapper SelectedVariable
            {
                get => _SelectedVariable;
                set
                {
                    _SelectedVariable = value;
                    OnPropertyChanged(nameof(SelectedVariable));
                }
            }

            public bool ShowRedefinedVariablesOnly
            {
                get => _ShowRedefinedVariablesOnly;
                set
                {
                    _ShowRedefinedVariablesOnly = value;
                    OnPropertyChanged(nameof(ShowRedefinedVariablesOnly));
                    // The predicate reads the flag only while filtering, so the view has to be
                    // refiltered for the toggle to take effect at once.
                    Variables.Refilter();
                }
            }

            public UIElement WPFControl { get; }
            public System.Windows.Forms.Control Control => null;
            public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
            public event SettingsChangedHandler SettingsChanged;

            public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
            {
                var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
                // The clones are exported, not the imported objects. Before any import
                // _AllVariables is null, so the project setting becomes null.
                settings.UserDefinedVariables = _AllVariables?.Select(v => v.Variable).ToList();
                if (_ProjectContext.Subsystem is IStateHolder cfg)
                {
                    // Only a build step whose state is the MSBuild toolchain settings takes the variables.
                    if (_ProjectContext.PendingSettings.Payload == null && cfg.GetState() is ToolchainSubsystemSettings msbuildState)
                        _ProjectContext.PendingSettings.Payload = msbuildState;

                    // A payload already present is kept as it is; if it is not
                    // ToolchainSubsystemSettings, the variable list is not written anywhere.
                    if (_ProjectContext.PendingSettings.Payload is ToolchainSubsystemSettings subsystemSettings)
                    {
                        // Only variables flagged PromoteToEnvironment are passed, and null entries
                        // are skipped. For example, A promoted and B not gives a VariableList
                        // holding only A.
                        subsystemSettings.VariableList = settings.UserDefinedVariables?.Where(v => v?.PromoteToEnvironment == true).ToArray();
                    }
                }
            }

            public bool IsEditMode
            {
                get => _IsEditMode;
                set
                {
                    _IsEditMode = value;
                    OnPropertyChanged(nameof(IsEditMode));
                }
            }

            /// <summary>
            /// True both before any import, when the list is null, and when the list is empty.
            /// Because the value is computed, each change to the list raises its notification by
            /// hand.
            /// </summary>
            public bool HasNoVariables => _AllVariables.IsNullOrEmpty();

            public void ImportSettings(object settingsObject, object pendingChanges)
            {
                var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
                // EnsureNotNull turns a missing list into an empty one, so the later Add and
                // RemoveAll calls have a list to work on.
                _AllVariables = settings.UserDefinedVariables.EnsureNotNull()
                    .Select(v => new BuildVariableWrapper(this, v))
                    .ToList();

                Variables.UpdateItems(_AllVariables);
                OnPropertyChanged(nameof(HasNoVariables));
            }

            public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
            {
                _ProjectContext = newProjectContext;
                return true;
            }

            public void DeleteItems(IEnumerable<BuildVariableWrapper> variables)
            {
                // The selection is copied into a set before the list changes, so each removal test
                // is one set lookup.
                var toDelete = variables.ToHashSet();
                _AllVariables.RemoveAll(toDelete.Contains);

                Variables.UpdateItems(_AllVariables);
                OnPropertyChanged(nameof(HasNoVariables));
            }

            public void CreateNewVariable()
            {
                var nv = new BuildVariableWrapper(this, new BuildVariable { Name = "NewVariable" });
                _AllVariables.Add(nv);
                Variables.UpdateItems(_AllVariables);
                // Selecting the new item and switching to edit mode puts it straight into the
                // editor.
                SelectedVariable = nv;
                IsEditMode = true;
                OnPropertyChanged(nameof(HasNoVariables));
            }

            public class BuildVariableWrapper : NotifyPropertyChangedImpl
            {
                private readonly ControllerImpl _Controller;
                public readonly BuildVariable Variable;

                public BuildVariableWrapper(ControllerImpl controller, BuildVariable variable)
                {
                    _Controller = controller;
                    // Edits go to a clone and reach the project settings only through
                    // ExportSettings. A null variable becomes an empty BuildVariable.
                    Variable = (variable?.Clone() ?? new BuildVariable());
                }

                public string Label
                {
                    get => Variable.Label;
                    set
                    {
                        Variable.Label = value;
                        OnPropertyChanged(nameof(Label));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public string Description
                {
                    get => Variable.Description;
                    set
                    {
                        Variable.Description = value;
                        OnPropertyChanged(nameof(Description));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public string Name
                {
                    get => Variable.Name;
                    set
                    {
                        Variable.Name = value;
                        OnPropertyChanged(nameof(Name));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public string Value
                {
                    get => Variable.Value;
                    set
                    {
                        Variable.Value = value;
                        OnPropertyChanged(nameof(Value));
                        // A new shared value can change the effective value and whether an
                        // override exists, so those bindings are refreshed too.
                        OnPropertyChanged(nameof(EffectiveValue));
                        OnPropertyChanged(nameof(IsRedefinedForCurrentUser));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public string PerUserValue
                {
                    get => Variable.PerUserValue;
                    set
                    {
                        Variable.PerUserValue = value;
                        OnPropertyChanged(nameof(PerUserValue));
                        OnPropertyChanged(nameof(EffectiveValue));
                        OnPropertyChanged(nameof(IsRedefinedForCurrentUser));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public bool PromoteToEnvironment
                {
                    get => Variable.PromoteToEnvironment;
                    set
                    {
                        Variable.PromoteToEnvironment = value;
                        OnPropertyChanged(nameof(PromoteToEnvironment));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public string EffectiveValue
                {
                    get => Variable.EffectiveValue;
                    set
                    {
                        // An empty value, or one equal to the shared Value, clears the override;
                        // any other value becomes the per-user value. For example, with Value "x",
                        // setting "x" clears PerUserValue, while setting "y" stores "y" and makes
                        // the variable redefined for this user.
                        if (string.IsNullOrEmpty(value) || value == Value)
                            Variable.PerUserValue = null;
                        else
                            Variable.PerUserValue = value;

                        OnPropertyChanged(nameof(PerUserValue));
                        OnPropertyChanged(nameof(EffectiveValue));
                        OnPropertyChanged(nameof(IsRedefinedForCurrentUser));
                        _Controller.OnVariablePropertyChanged(this);
                    }
                }

                public bool IsRedefinedForCurrentUser => Variable.IsRedefinedForCurrentUser;
                public override string ToString() => Name;

                /// <summary>
                /// The search is against the effective value, so a per-user override is what the
                /// filter finds.
                /// </summary>
                public bool MatchesFilter(FilterControllerBase.NameFilter filter)
                {
                    return filter.Matches(Name) || filter.Matches(EffectiveValue);
                }

                public void ResetToDefaultValue()
                {
                    // Setting null clears PerUserValue, so the effective value comes from the
                    // shared Value again.
                    EffectiveValue = null;
                }
            }
        }

        internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
        {
            public int SortOrder => 33554432;
            public System.Drawing.Image Icon => Properties.Resources.user_variables;
            public string Title => "User variables";
            public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
            {
                // The provider returns the controller, not the control; the control stays
                // reachable through WPFControl.
                var page = new UserVariablesPropertyPage().Controller;
                page.TryUpdateProjectContext(newProjectContext, ctx2);
                return page;
            }
        }
    }
}
