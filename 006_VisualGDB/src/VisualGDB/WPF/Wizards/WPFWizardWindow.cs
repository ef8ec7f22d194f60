/*
 * Hosts a multi-page wizard in one window: every page control is stacked in pageStack and only the
 * selected one is made visible. The nested controller keeps the page array and the selected index,
 * and routes every navigation through TryActivatePage. Moving forward prepares and commits each
 * enabled page in between. Finishing commits every remaining page with Advance and then every
 * enabled page with Finish. After each page change or input change it recomputes the Prev, Next
 * and Finish states, which the window binds to through DataContext.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.WPF;

namespace VisualGDB.WPF.Wizards
{
	partial class WPFWizardWindow : Window
	{
		//Workaround for a set of WPF problems:
		//1. Setting Visibility to Hidden does not actually cause the control to disappear
		//2. Setting Size to 0,0 does not actually cause the control to disappear
		//3. Rendering options do not work for shared modal WPF objects
		//4. Embedded modal windows ignore mouse commands occasionally, which would happen if we used (2) to hide the page
		const Visibility InactivePageVisibility = Visibility.Collapsed;

		bool _Loaded = false;

		public WPFWizardWindow(string wizardName, params WPFWizardPageController[] pages)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);

			// Null entries are dropped here, so AssignedIndex values and the stacked controls
			// match the filtered array.
			pages = pages.Where(p => p != null).ToArray();

			// Set through reflection, and any failure is ignored, so the window still opens when
			// the property is missing or throws.
			try { GetType().GetProperty("UseLayoutRounding")?.SetValue(this, true); }
			catch { }
			
			// Every page starts collapsed; the controller built below shows page 0 when it
			// activates it.
			foreach (WPFWizardPageController p in pages)
			{
				p.Control.Visibility = InactivePageVisibility;
				pageStack.Children.Add(p.Control);
			}

			// The controller must be created after the controls are added, because its constructor
			// already activates and shows the first page.
			DataContext = Controller = new ControllerImpl(wizardName, pages);
		}

		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);
			
			if (!_Loaded)
				_Loaded = true;

		}

		public ControllerImpl Controller { get; }

		#region Implementation

		private void Prev_Clicked(object sender, RoutedEventArgs e)
		{
			Controller.ChangePage(false);
		}

		private void Next_Clicked(object sender, RoutedEventArgs e)
		{
			Controller.ChangePage(true);
		}

		private void Finish_Clicked(object sender, RoutedEventArgs e)
		{
			if(Controller.TryCompleteWizard())
				DialogResult = true;
		}

		private void Cancel_Clicked(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void PageHeaderClicked(object sender, RoutedEventArgs e)
		{
			// Each page header is bound to its page controller, so the clicked element's
			// DataContext gives the page and its AssignedIndex.
			FrameworkElement senderControl = sender as FrameworkElement;
			if (senderControl != null)
			{
				WPFWizardPageController page = senderControl.DataContext as WPFWizardPageController;
				if (page != null)
					Controller.TryActivatePage(page.AssignedIndex);
			}
		}

		/// <summary>
		/// Holds the navigation state for the window, and is the only place that changes
		/// SelectedPageIndex or page visibility.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			readonly WPFWizardPageController[] _Pages;

			bool _ShowBanner = true;
			private string AssemblyName { get => typeof(ControllerImpl).Assembly.GetName().Name; }
			public string LargeImage { get => $"pack://application:,,,/{AssemblyName};component/WPF/Wizards/Icons/visualkernel_icon-74.png"; }

			public bool ShowBanner
			{
				get
				{
					return _ShowBanner;
				}
				set
				{
					_ShowBanner = value;
					OnPropertyChanged("ShowBanner");
				}
			}

			public string Title { get; }

			string _ErrorMessage;
			public string ErrorMessage 
			{
				get
				{
					return _ErrorMessage;
				}
				set
				{
					_ErrorMessage = value;
					OnPropertyChanged("ErrorMessage");
				}
			}

			public WPFWizardPageController SelectedPage
			{
				get
				{
					if (_SelectedPageIndex < 0 || _SelectedPageIndex >= _Pages.Length)
						return null;

					return _Pages[_SelectedPageIndex];
				}
			}

			public int SelectedPageIndex
			{
				get
				{
					return _SelectedPageIndex;
				}
				set
				{
					_SelectedPageIndex = value;
					OnPropertyChanged("SelectedPageIndex");
					OnPropertyChanged("SelectedPage");
					UpdateWizardButtonsAndPageList();
				}
			}

			int _SelectedPageIndex = -1;

			bool _PrevEnabled;
			public bool PrevEnabled
			{
				get
				{
					return _PrevEnabled;
				}
				set
				{
					_PrevEnabled = value;
					OnPropertyChanged("PrevEnabled");
				}
			}

			bool _NextEnabled;
			public bool NextEnabled
			{
				get
				{
					return _NextEnabled;
				}
				set
				{
					_NextEnabled = value;
					OnPropertyChanged("NextEnabled");
					OnPropertyChanged("FinishIsDefault");
				}
			}

			public event EventHandler WizardFinishing;

			public event EventHandler UpdatePageVisibility;

			/// <summary>
			/// Makes Finish the default button only when it is enabled and Next is not, for example
			/// on the last enabled page.
			/// </summary>
			public bool FinishIsDefault
			{
				get
				{
					return FinishEnabled && !NextEnabled;
				}
			}

			bool _FinishEnabled;
			public bool FinishEnabled
			{
				get
				{
					return _FinishEnabled;
				}
				set
				{
					_FinishEnabled = value;
					OnPropertyChanged("FinishEnabled");
					OnPropertyChanged("FinishIsDefault");
				}
			}

			/// <summary>
			/// Returns the same index when no later page is enabled, and callers compare against it
			/// to detect the end. For example, with pages 0..3 and page 3 disabled,
			/// GetNextEnabledPage(2) returns 2.
			/// </summary>
			private int GetNextEnabledPage(int page)
			{
				for (int i = page + 1; i < _Pages.Length; i++)
				{
					if (_Pages[i].PageEnabled)
						return i;
				}

				return page;
			}

			private int GetPrevEnabledPage(int page)
			{
				for (int i = page - 1; i >= 0; i--)
				{
					if (_Pages[i].PageEnabled)
						return i;
				}

				return page;
			}
			
			#region Implementation

			public void RaiseUpdatePageVisibilityEvent()
			{
				UpdatePageVisibility?.Invoke(this, EventArgs.Empty);
			}

			public WPFWizardPageController[] Pages
			{
				get
				{
					return _Pages;
				}
			}

			public ControllerImpl(string wizardName, WPFWizardPageController[] pages)
			{
				Title = wizardName;
				_Pages = pages;

				for (int i = 0; i < pages.Length; i++)
				{
					// AssignedIndex is what PageHeaderClicked uses to map a header back to a page.
					pages[i].AssignedIndex = i;

					var p = pages[i];
					p.PreparePage(PageBase.ActivationMode.Initialize);
					p.InputsValidChanged += page_InputsValidChanged;
					// Enabling or disabling any page can change which neighbours exist, so the
					// buttons are recomputed for every page, not only the active one.
					p.PageEnabledChanged += new Action<WPFWizardPageController>(v => UpdateWizardButtonsAndPageList());
					p.OnNextOrFinishRequested += page_OnNextOrFinishRequested;
					p.PageVisibilityChanged += RaiseUpdatePageVisibilityEvent;
				}

				// While _ActivePageIndex is still -1, this takes the first branch of
				// TryActivatePage and prepares page 0 with Activate. An empty page list returns
				// early and shows nothing.
				TryActivatePage(0);
			}

			void page_InputsValidChanged(WPFWizardPageController sender)
			{
				// Validity changes from pages other than the shown one are ignored.
				if (_ActivePageIndex == -1 || sender != _Pages[_ActivePageIndex])
					return;

				UpdateWizardButtonsAndPageList();
			}

			internal void ChangePage(bool next)
			{
				TryActivatePage(next ? GetNextEnabledPage(SelectedPageIndex) : GetPrevEnabledPage(SelectedPageIndex));
			}

			/// <summary>
			/// Out-of-range indexes are ignored. A first activation calls Activate. Going back, or
			/// staying on the same page, calls Revisit; a Revisit exception is reported but the
			/// page is still shown. Going forward is left to TryPrepareAndCommitPagesUntil, and
			/// when it fails it has already displayed the blocking page.
			/// </summary>
			public void TryActivatePage(int pageIndex)
			{
				if (pageIndex < 0 || pageIndex >= _Pages.Length)
					return;

				if (_ActivePageIndex == -1)
					_Pages[pageIndex].PreparePage(PageBase.ActivationMode.Activate);
				else if (pageIndex <= _ActivePageIndex)
				{
					try { _Pages[pageIndex].PreparePage(PageBase.ActivationMode.Revisit); }
					catch (Exception ex) { MessageDialogs.HandleException(ex); }
				}
				else if (!TryPrepareAndCommitPagesUntil(ref pageIndex))
					return;

				DisplayPageAndSetAsActive(pageIndex);
				SelectedPage?.FocusMainControl();
			}

			/// <summary>
			/// Walks from the active page to the target, preparing each enabled page except the
			/// active one and committing every page before the target with Advance. A page that
			/// cannot be passed, or that throws, is displayed and stops the walk with false. The
			/// target can move: pageIndex is passed by reference.
			/// </summary>
			private bool TryPrepareAndCommitPagesUntil(ref int pageIndex)
			{
				for (int i = _ActivePageIndex; i <= pageIndex; i++)
				{
					// If the target itself is disabled and is not the last page, the target moves
					// one further, and the loop bound moves with it. For example, with active 1,
					// target 3 and page 3 disabled, the walk ends at 4.
					if (i == pageIndex && pageIndex < _Pages.Length - 1 && !_Pages[pageIndex].PageEnabled)
						pageIndex++;

					// An index equal to _Pages.Length can come from TryCompleteWizard and is
					// skipped here.
					if (i >= _Pages.Length || !_Pages[i].PageEnabled)
						continue;

					try
					{
						if (i != _ActivePageIndex)
							_Pages[i].PreparePage(PageBase.ActivationMode.Activate);

						if (i != pageIndex)
						{
							if (!_Pages[i].CanGoPastThisPage)
							{
								DisplayPageAndSetAsActive(i);
								return false;
							}
							_Pages[i].CommitPage(PageBase.CommitMode.Advance);
						}
					}
					catch (Exception ex)
					{
						DisplayPageAndSetAsActive(i);
						MessageDialogs.ReportUnhandled(ex, true);
						return false;
					}
				}
				return true;
			}

			private void DisplayPageAndSetAsActive(int checkedPageIndex)
			{
				if (SelectedPageIndex != checkedPageIndex)
				{
					// The old page is captured before the index changes, because SelectedPage
					// reads the index.
					WPFWizardPageController prevPageController = SelectedPage;

					// The setter already refreshes the buttons, but the call at the end also
					// covers the case where the index is unchanged.
					SelectedPageIndex = checkedPageIndex;

					if (prevPageController != null)
					{
						prevPageController.Control.Visibility = InactivePageVisibility;
						prevPageController.IsActive = false;
					}

					if (SelectedPage != null)
					{
						SelectedPage.Control.Visibility = Visibility.Visible;
						SelectedPage.IsActive = true;
					}
				}

				UpdateWizardButtonsAndPageList();
			}

			/// <summary>
			/// Raised by a page itself. It does nothing when the active page cannot be passed, and
			/// it finishes instead of advancing when no later page is enabled.
			/// </summary>
			void page_OnNextOrFinishRequested()
			{
				if (_ActivePageIndex == -1 || !_Pages[_ActivePageIndex].CanGoPastThisPage)
					return;

				int nextEnabledPage = GetNextEnabledPage(_ActivePageIndex);
				if (nextEnabledPage == _ActivePageIndex)
					TryCompleteWizard();
				else
					TryActivatePage(nextEnabledPage);
			}

			/// <summary>
			/// Passing _Pages.Length as the target makes the walk commit every enabled page from
			/// the active one onward with Advance. After that, every enabled page from index 0 is
			/// committed with Finish, and WizardFinishing is raised only if all of those commits
			/// succeed.
			/// </summary>
			public bool TryCompleteWizard()
			{
				try
				{
					int lastEnabledPage = _Pages.Length;
					if (!TryPrepareAndCommitPagesUntil(ref lastEnabledPage))
						return false;

					for (int i = 0; i < _Pages.Length; i++)
					{
						try
						{
							if (!_Pages[i].PageEnabled)
								continue;

							_Pages[i].CommitPage(PageBase.CommitMode.Finish);
						}
						catch (Exception ex)
						{
							DisplayPageAndSetAsActive(i);
							MessageDialogs.ReportUnhandled(ex, true);
							return false;
						}
					}

					WizardFinishing?.Invoke(this, EventArgs.Empty);

					return true;
				}
				catch (Exception ex)
				{
					// Cancellation fails the finish silently, while any other exception is
					// reported.
					if(!(ex is OperationCanceledException))
						MessageDialogs.ReportUnhandled(ex, true);
					return false;
				}
			}

			int _ActivePageIndex
			{
				get
				{
					return SelectedPageIndex;
				}
			}

			/// <summary>
			/// Next needs a later enabled page and no error on the current page. Finish is also
			/// turned off when any later enabled page reports that it cannot be passed, unless the
			/// selected page's AlwaysShowFinishButton returns true. For example, on page 1 with a
			/// blocking page 3 and no error, Next is on and Finish is off.
			/// </summary>
			void UpdateWizardButtonsAndPageList()
			{
				bool prevEnabled = GetPrevEnabledPage(SelectedPageIndex) != SelectedPageIndex;
				bool nextLikely = GetNextEnabledPage(SelectedPageIndex) != SelectedPageIndex;

				ErrorMessage = SelectedPage?.CurrentErrorMessage;

				bool wizardBlocked = ErrorMessage != null;

				bool wizardWillBeBlocked = false;

				for (int i = _ActivePageIndex + 1; i < _Pages.Length; i++)
				{
					if (_Pages[i].PageEnabled && !_Pages[i].CanGoPastThisPage)
					{
						wizardWillBeBlocked = true;							
						break;
					}
				}

				wizardWillBeBlocked |= wizardBlocked;

				if (SelectedPage.AlwaysShowFinishButton())
					wizardWillBeBlocked = false;

				bool finishEnabled = !wizardWillBeBlocked;

				PrevEnabled = prevEnabled;
				NextEnabled = FinishEnabled = false; //Make sure we call WPF's change detector
				NextEnabled = nextLikely && !wizardBlocked;
				FinishEnabled = finishEnabled && !wizardBlocked;
			}
			#endregion
		}

		#endregion
	}
}
