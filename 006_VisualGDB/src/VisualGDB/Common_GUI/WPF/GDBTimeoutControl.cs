using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The docked form of GDBTimeoutWindow: shown inside the progress panel while a gdb command
	/// takes too long. The user may retry (the context's ping), keep waiting, abort the command or
	/// stop the session; the choice is left in the context's Decision and DecisionMade is raised.
	/// It also decides by itself when the command completes or the context's ShouldTerminateNow
	/// gives a decision.
	/// </summary>
	public class GDBTimeoutControl : UserControl, IDisposable
	{
		readonly DispatcherTimer _Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		readonly TextBlock _Elapsed = new TextBlock();
		GDBTimeoutContext _Context;
		bool _Decided;

		public GDBTimeoutControl()
		{
			var panel = new StackPanel { Margin = new Thickness(8) };
			var command = new TextBlock { TextWrapping = TextWrapping.Wrap };
			command.SetBinding(TextBlock.TextProperty, new Binding("CommandName") { StringFormat = "Waiting for GDB to complete: {0}" });
			panel.Children.Add(command);
			panel.Children.Add(_Elapsed);
			var warning = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0) };
			warning.SetBinding(TextBlock.TextProperty, new Binding("ExtraWarning"));
			panel.Children.Add(warning);

			var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
			var retry = new Button { Content = "Retry", MinWidth = 75 };
			retry.Click += (s, e) => Retry();
			buttons.Children.Add(retry);
			buttons.Children.Add(MakeButton("Keep waiting", GDBController.GDBTimeoutDecision.None));
			buttons.Children.Add(MakeButton("Abort command", GDBController.GDBTimeoutDecision.AbortCommand));
			buttons.Children.Add(MakeButton("Stop debugging", GDBController.GDBTimeoutDecision.StopSession));
			panel.Children.Add(buttons);
			Content = panel;

			_Timer.Tick += (s, e) => Poll();
			Loaded += (s, e) => { Poll(); _Timer.Start(); };
		}

		/// <summary>
		/// The timed-out command; the control shows and decides through it.
		/// </summary>
		public GDBTimeoutContext Context
		{
			get { return _Context; }
			set
			{
				_Context = value;
				DataContext = value;
			}
		}

		/// <summary>
		/// Raised once, when the user or the context has decided.
		/// </summary>
		public event EventHandler DecisionMade;

		Button MakeButton(string text, GDBController.GDBTimeoutDecision decision)
		{
			var button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(6, 0, 0, 0) };
			button.Click += (s, e) => Finish(decision);
			return button;
		}

		/// <summary>
		/// Runs the context's ping away from the UI thread, since gdb may not answer.
		/// </summary>
		void Retry()
		{
			var ping = _Context?.PingAction;
			if (ping != null)
				new System.Threading.Thread(ping) { IsBackground = true }.Start();
		}

		void Finish(GDBController.GDBTimeoutDecision decision)
		{
			if (_Decided)
				return;
			_Decided = true;
			_Timer.Stop();
			if (_Context != null)
				_Context.Decision = decision;
			DecisionMade?.Invoke(this, EventArgs.Empty);
		}

		void Poll()
		{
			var context = _Context;
			if (context == null || _Decided)
				return;
			if (context.CompletedEvent != null && context.CompletedEvent.WaitOne(0))
			{
				Finish(GDBController.GDBTimeoutDecision.None);
				return;
			}
			var decision = context.ShouldTerminateNow?.Invoke() ?? GDBController.GDBTimeoutDecision.None;
			if (decision != GDBController.GDBTimeoutDecision.None)
			{
				Finish(decision);
				return;
			}
			context.UpdateWarning();
			_Elapsed.Text = "Elapsed: " + context.ElapsedTime;
		}

		public void Dispose()
		{
			_Timer.Stop();
		}
	}
}
