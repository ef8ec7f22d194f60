using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
	/// <summary>
	/// The Live Watch tool window's control. It shows the load status of the window; the
	/// breakpoint editor of a node talks to it through IBreakpointEditingContext.
	/// </summary>
	public partial class LiveWatchToolControl : StatusToolControl
	{
		/// <summary>
		/// The value breakpoint being edited in the popup of a node.
		/// </summary>
		public interface IBreakpointEditingContext
		{
			string VariableName { get; }
			bool HasBreakpoint { get; set; }
			ScalarComparisonMode Mode { get; set; }
			string Argument { get; set; }
			void OnPopupClosed(object sender, EventArgs e);
		}

		/// <summary>One live variable: its name, the expression it was added from, its address and the scalar type it is read as.</summary>
		public class LiveVariableEntry
		{
			public string Name { get; set; }
			public string Expression { get; set; }
			public ulong Address { get; set; }
			public ScalarVariableType Type { get; set; }

			public override string ToString()
			{
				return string.Format("{0} @ 0x{1:x} ({2})", Name, Address, Type);
			}
		}

		/// <summary>Holds the live variables of the window.</summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ObservableCollection<LiveVariableEntry> Variables { get; } = new ObservableCollection<LiveVariableEntry>();

			LiveVariableEntry _SelectedVariable;

			/// <summary>The variable selected in the window's list.</summary>
			public LiveVariableEntry SelectedVariable
			{
				get => _SelectedVariable;
				set
				{
					_SelectedVariable = value;
					OnPropertyChanged(nameof(SelectedVariable));
				}
			}

			/// <summary>
			/// Adds a variable read live from memory at the given address. A variable already
			/// watched at the same address under the same expression is replaced, so its type can
			/// be changed by adding it again.
			/// </summary>
			public void AddLiveVariable(string name, string expression, ulong address, ScalarVariableType type)
			{
				if (string.IsNullOrWhiteSpace(expression) && string.IsNullOrWhiteSpace(name))
					throw new ArgumentException("The variable has neither a name nor an expression", nameof(expression));

				for (int i = 0; i < Variables.Count; i++)
				{
					if (Variables[i].Address == address && Variables[i].Expression == expression)
					{
						Variables.RemoveAt(i);
						break;
					}
				}

				Variables.Add(new LiveVariableEntry { Name = name ?? expression, Expression = expression, Address = address, Type = type });
				OnPropertyChanged(nameof(Variables));
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public LiveWatchToolControl()
			: base("Live Watch is not available.")
		{
			var list = new ListBox();
			list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.Variables)) { Source = Controller });
			list.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedVariable)) { Source = Controller, Mode = BindingMode.TwoWay });
			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(list);
			Content = panel;
			UpdateStatus(false);
		}

		protected override string StatusText => "Start debugging to see the live variables.";
	}
}
