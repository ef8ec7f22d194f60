using System;
using System.Windows.Input;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// A command that clears a filter (the text and the type filters of the details view); it can
	/// also be run directly through Action().
	/// </summary>
	public class ResetFilterCommand : ICommand
	{
		readonly System.Action _Reset;

		public ResetFilterCommand(System.Action reset)
		{
			_Reset = reset;
		}

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public void Action() => _Reset();

		public bool CanExecute(object parameter) => true;

		public void Execute(object parameter) => Action();
	}
}
