/*
 * Shows a dialog where the user picks, for each environment variable that differs between two
 * environments, whether to fix it, ignore it once or ignore it globally. The constructor wraps
 * every incoming record in a VarWrapper held by one ControllerImpl, which becomes the DataContext
 * so bound controls edit each wrapper's Decision. After the dialog closes, callers read
 * IgnoredVariables and ApprovedChanges, which filter those same wrappers by their current
 * decision.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VariableMismatchRecord = EnvironmentChecker.VariableMismatchRecord;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for EnvironmentFixWindow.xaml
    /// </summary>
    internal partial class EnvironmentFixWindow
    {
        ControllerImpl _Controller;

        public EnvironmentFixWindow(IEnumerable<VariableMismatchRecord> env, string hostName)
        {
            this.InitializeComponent();
            GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
            // The same controller instance is kept in _Controller so the result properties read
            // the decisions the bound UI changed.
            this.DataContext = _Controller = new ControllerImpl(env);
            Title = Title + " - " + hostName;
        }

        /// <summary>
        /// If only PATH and LANG are set to IgnoreGlobally, this returns "PATH;LANG". It returns an
        /// empty string when none are.
        /// </summary>
        public string IgnoredVariables => string.Join(";", _Controller.Records.Where(r => r.Decision == MismatchingVariableDecision.IgnoreGlobally).Select(r => r.Variable.Name).ToArray());
        /// <summary>
        /// Only records marked Fix are included, each reduced to its name and interactive value. A
        /// new list is built on every read.
        /// </summary>
        public ZalmeZa.Commands.ModifiedEnvirionment ApprovedChanges
            => new ZalmeZa.Commands.ModifiedEnvirionment
            {
                Records = _Controller.Records.Where(r => r.Decision == MismatchingVariableDecision.Fix).Select(r => r.Variable)
                    .Select(v => new ZalmeZa.Commands.ModifiedEnvirionment.Record(v.Name, v.InteractiveValue)).ToList()
            };

        class VarWrapper : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts as Fix because Fix is the enum's zero value, so every variable is fixed
            /// unless the user changes it.
            /// </summary>
            MismatchingVariableDecision _Decision;
            public VariableMismatchRecord Variable { get; }

            public MismatchingVariableDecision Decision
            {
                get => _Decision;
                set
                {
                    _Decision = value;
                    // Raised on every assignment, even when the value does not change.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Decision)));
                }
            }

            public VarWrapper(VariableMismatchRecord r)
            {
                Variable = r;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        public enum MismatchingVariableDecision
        {
            [DisplayLabel("Fix")]
            Fix,
            [DisplayLabel("Ignore")]
            IgnoreOne,
            [DisplayLabel("Ignore Globally")]
            IgnoreGlobally,
        }

        class ControllerImpl
        {
            public VarWrapper[] Records { get; set; }
            public ControllerImpl(IEnumerable<VariableMismatchRecord> env)
            {
                // The array is built only once, so edits to the wrappers persist until the result
                // properties read them.
                Records = env.Select(r => new VarWrapper(r)).ToArray();
            }
        }

        public string PromptText
            => $"VisualKernel has detected a mismatch between remote environments in interactive mode (running commands from console) and command mode (running " +
               $"commands over SSH). This may cause unexpected behavior when running commands under debugger via SSH. VisualKernel can fix it by manually " +
               $"setting the mismatching variables when running commands. Please select the variables you would like to be fixed below. You can later change them via " +
               $"Tools->VisualKernel->SSH host Manager.";

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.EnvironmentMismatch);
        }
    }
}
