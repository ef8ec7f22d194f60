using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CppLanguageService;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The Code Explorer tool window's control. It shows the active view of the language
	/// service's code explorer controller, following the controller as the service replaces it
	/// (a solution with projects gets one, closing the solution drops it), and tells the
	/// controller when the window is shown or hidden. The Code Explorer Details window's control is
	/// the same over the details of the active view, and does not tell the controller.
	/// </summary>
	public class CodeExplorerToolControl : UserControl, IToolWindowBase, ICodeExplorerToolControl
	{
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };
		readonly ContentPresenter _View = new ContentPresenter();
		CppLanguageServiceObject _Service;
		ICodeExplorerController _Controller;
		bool _Disabled;
		readonly string _ViewPath, _UnavailableText;
		readonly bool _TellsController;

		public CodeExplorerToolControl()
			: this(nameof(ICodeExplorerController.ActiveView), "Code Explorer is not available.", true)
		{
		}

		protected CodeExplorerToolControl(string viewPath, string unavailableText, bool tellsController)
		{
			_ViewPath = viewPath;
			_UnavailableText = unavailableText;
			_TellsController = tellsController;
			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(_View);
			Content = panel;

			_Service = CppLanguageServiceObject.ActiveService;
			if (_Service != null)
			{
				_Service.CodeExplorerControllerChanged += OnControllerChanged;
				SetController(_Service.CodeExplorerController);
			}
			else
				SetController(null);
		}

		public ICodeExplorerController Controller => _Controller;

		void OnControllerChanged(object sender, CodeExplorerEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() => SetController(e.Controller)));
		}

		void SetController(ICodeExplorerController controller)
		{
			_Controller = controller;
			if (controller == null)
				BindingOperations.ClearBinding(_View, ContentPresenter.ContentProperty);
			else
				_View.SetBinding(ContentPresenter.ContentProperty, new Binding(_ViewPath) { Source = controller });
			UpdateStatus(false);
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => !_Disabled && IsEnabled;

		public bool IsToolWindowVisible { get; private set; }

		void UpdateStatus(bool loadInProgress)
		{
			if (_Disabled)
				_Status.Text = _UnavailableText;
			else if (loadInProgress)
				_Status.Text = "Loading...";
			else
				_Status.Text = _Controller == null ? "Open a solution with C/C++ projects to explore its code." : "";
			_Status.Visibility = string.IsNullOrEmpty(_Status.Text) ? Visibility.Collapsed : Visibility.Visible;
		}

		void SetVisible(bool visible)
		{
			IsToolWindowVisible = visible;
			if (_TellsController)
				_Controller?.OnStateChanged(visible ? CodeExplorerState.Visible : CodeExplorerState.Hidden);
		}

		public void OnToolWindowActivating()
		{
			Focus();
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
			_Disabled = true;
			if (_Service != null)
				_Service.CodeExplorerControllerChanged -= OnControllerChanged;
			Dispatcher.BeginInvoke(new Action(() => SetController(null)));
		}

		public void OnShownViaMenuCommand()
		{
			SetVisible(true);
		}

		public void OnToolWindowClosed()
		{
			SetVisible(false);
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
			SetVisible(isVisible);
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			UpdateStatus(loadInProgress);
		}
	}
}
