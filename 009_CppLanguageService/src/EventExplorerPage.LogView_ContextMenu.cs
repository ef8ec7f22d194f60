/*
 * Creates three selection commands that all call one caller-supplied callback, each passing its
 * own fixed SelectionAction; the callback does the actual selecting.
 */
using System;
using System.Windows.Input;

internal static class SelectionCommands
{
    /// <summary>
    /// Toggle All is mapped to SelectionAction.Indeterminate, so the callback must read that value
    /// as toggle.
    /// </summary>
    public static ICommand[] CreateCommands(Action<SelectionAction> action)
    {
        return new ICommand[]
        {
            new SelectionCommand(
                "Select All",
                SelectionAction.Checked,
                action),
            new SelectionCommand(
                "Clear All",
                SelectionAction.Unchecked,
                 action),
            new SelectionCommand(
                "Toggle All",
                SelectionAction.Indeterminate,
                 action),
        };
    }
    class SelectionCommand : ICommand
    {
        readonly string _name;
        SelectionAction _value;
        Action<SelectionAction> _action;
        public SelectionCommand(string name, SelectionAction value, Action<SelectionAction> action)
        {
            this._name = name;
            _value = value;
            _action = action;
        }
        /// <summary>
        /// The label is only reachable through ToString, because the command has no name property.
        /// </summary>
        public override string ToString() => _name;

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// CanExecute always returns true, so CanExecuteChanged is never raised.
        /// </summary>
        public bool CanExecute(object parameter) => true;
        /// <summary>
        /// The parameter is ignored; only the stored value is forwarded.
        /// </summary>
        public void Execute(object parameter) => _action(_value);
    }
}
