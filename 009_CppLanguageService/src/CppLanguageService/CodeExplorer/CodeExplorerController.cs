/*
 * Drives a code explorer panel that holds an outline view and a globals view sharing one favorites
 * list. It offers three view modes: the outline view, and the same globals view instance twice,
 * with the File, List and Tree icons. Choosing a mode runs that mode's activation callback and
 * then makes its view the active one. On a switch, the old view is hidden, the new one gets the
 * current panel state, and the selected symbol's FQN is carried across. Panel state changes reach
 * only the active view, outline change events are forwarded to the globals view, and favorites can
 * be cleared, loaded or saved through file dialogs.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.Win32;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppLanguageService.CodeExplorer
{
	internal class CodeExplorerController : NotifyPropertyChangedImpl, ICodeExplorerController, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Pairs one view with an icon and an optional callback; the two globals modes differ only
		/// in the callback they pass.
		/// </summary>
		private class ViewModeEntry<Ty> : ICodeExplorerModeHandler, ICodeExplorerViewMode where Ty : ICodeExplorerView
		{
			private Ty view;

			private readonly CodeExplorerViewIcon icon;

			private Action<Ty> onActivated;

			public ICodeExplorerView View => (ICodeExplorerView)(object)view;

			public CodeExplorerViewIcon Icon => icon;

			public ViewModeEntry(Ty view, CodeExplorerViewIcon icon, Action<Ty> onActivated = null)
			{
				this.view = view;
				this.icon = icon;
				this.onActivated = onActivated;
			}

			public void OnActivated()
			{
				Ty activatedView = view;
				onActivated?.Invoke(activatedView);
			}
		}

		private readonly CppLanguageServiceObject languageService;

		private readonly FavoriteSymbolList favorites;

		internal CodeExplorerOutlineView OutlineView;

		private readonly CodeExplorerGlobalsView globalsView;

		private ICodeExplorerView activeView;

		private ICodeExplorerModeHandler[] viewModes;

		private ICodeExplorerViewMode selectedViewMode;

		private CodeExplorerState state;

		public ICodeExplorerView ActiveView
		{
			get
			{
				return activeView;
			}
			// The old selection is read before the swap so it can be reapplied to the new view;
			// the new view is told the state only when the panel is not Hidden.
			private set
			{
				if (activeView == value)
				{
					return;
				}
				string selectionFQN = activeView?.SelectionFQN;
				(activeView as ICodeExplorerWindow)?.OnStateChanged(CodeExplorerState.Hidden);
				activeView = value;
				OnPropertyChanged("ActiveView");
				if (state != CodeExplorerState.Hidden)
				{
					(activeView as ICodeExplorerWindow)?.OnStateChanged(state);
				}
				if (value != null && selectionFQN != null)
				{
					// A failure while restoring the selection is swallowed, so a symbol the new
					// view cannot show does not stop the switch.
					try
					{
						value.SelectionFQN = selectionFQN;
					}
					catch
					{
					}
				}
			}
		}

		public ICodeExplorerViewMode[] ViewModes
		{
			get
			{
				return viewModes;
			}
		}

		public ICodeExplorerViewMode SelectedViewMode
		{
			get
			{
				return selectedViewMode;
			}
			// The callback runs before ActiveView changes. Switching List to Tree, for example,
			// sets n1 on the globals view, and then the ActiveView setter returns early because
			// the view object is unchanged, so there is no hide/show and no selection transfer.
			set
			{
				selectedViewMode = value;
				OnPropertyChanged("SelectedViewMode");
				(value as ICodeExplorerModeHandler)?.OnActivated();
				ActiveView = value?.View;
			}
		}

		/// <summary>
		/// False whenever the active view is not the globals view.
		/// </summary>
		public bool IsGlobalsViewActive => (ActiveView as CodeExplorerGlobalsView)?.s1 ?? false;

		public bool ShowAutomatically
		{
			get
			{
				return languageService.Host.ShowCodeExplorerAutomatically;
			}
			set
			{
				languageService.Host.ShowCodeExplorerAutomatically = value;
				OnPropertyChanged("ShowAutomatically");
			}
		}

		public bool ShowHideCheckbox
		{
			get
			{
				return languageService.Settings.CodeExplorer.DisplayHideCheckBox;
			}
			set
			{
				languageService.Settings.CodeExplorer.DisplayHideCheckBox = value;
				// The setting is saved on every assignment, not batched.
				languageService.Settings.Save();
				OnPropertyChanged("ShowHideCheckbox");
			}
		}

		public CodeExplorerController(CppLanguageServiceObject languageService, SourceFileSession session, string favoritesListPath)
		{
			this.languageService = languageService;
			favorites = new FavoriteSymbolList(favoritesListPath);
			OutlineView = new CodeExplorerOutlineView(languageService, session, favorites);
			globalsView = new CodeExplorerGlobalsView(languageService, favorites);
			OutlineView.h += OnOutlineChanged;
			// Index 0 is the outline mode and is selected below at construction; indexes 1 and 2
			// both wrap globalsView.
			viewModes = new ICodeExplorerModeHandler[3]
			{
				CreateViewMode(OutlineView, CodeExplorerViewIcon.File, null),
				CreateViewMode(globalsView, CodeExplorerViewIcon.List, delegate(CodeExplorerGlobalsView view)
				{
					view.n1 = false;
				}),
				CreateViewMode(globalsView, CodeExplorerViewIcon.Tree, delegate(CodeExplorerGlobalsView view)
				{
					view.n1 = true;
				})
			};
			SelectedViewMode = viewModes[0];
		}

		private ICodeExplorerModeHandler CreateViewMode<Ty>(Ty view, CodeExplorerViewIcon icon, Action<Ty> onActivated = null) where Ty : ICodeExplorerView
		{
			return new ViewModeEntry<Ty>(view, icon, onActivated);
		}

		/// <summary>
		/// The favorites list is disposed after both views that were given it.
		/// </summary>
		public void Dispose()
		{
			OutlineView?.Dispose();
			globalsView?.Dispose();
			favorites?.Dispose();
		}

		/// <summary>
		/// A repeated state is ignored; views that are not active are not told, and they get the
		/// state later through the ActiveView setter.
		/// </summary>
		public void OnStateChanged(CodeExplorerState newState)
		{
			if (newState != state)
			{
				state = newState;
				(activeView as ICodeExplorerWindow)?.OnStateChanged(newState);
			}
		}

		public void AddGlobalSymbol(string symbol, SearchFlags flags)
		{
			globalsView?.q2(symbol, flags);
		}

		/// <summary>
		/// Value 2 clears the favorites with no prompt, 1 loads a list and 0 saves one; any other
		/// value does nothing.
		/// </summary>
		public void RunGlobalFavoritesCommand(Severity action)
		{
			switch (action)
			{
				case (Severity)2:
					favorites.Clear();
					return;
				case (Severity)1:
					{
						OpenFileDialog openFileDialog = new OpenFileDialog();
						openFileDialog.Title = "Load list of favorite symbols";
						openFileDialog.Filter = "Favorite symbol lists|*.fav";
						bool? accepted = openFileDialog.ShowDialog();
						// ShowDialog returns a nullable bool, so a cancelled or closed dialog
						// (false or null) leaves the favorites unchanged.
						if (accepted == true)
						{
							favorites.Load(openFileDialog.FileName);
						}
						break;
					}
				case (Severity)0:
					{
						SaveFileDialog saveFileDialog = new SaveFileDialog();
						saveFileDialog.Title = "Save list of favorite symbols";
						saveFileDialog.Filter = "Favorite symbol lists|*.fav";
						bool? accepted = saveFileDialog.ShowDialog();
						if (accepted == true)
						{
							favorites.SaveAs(saveFileDialog.FileName);
						}
						break;
					}
			}
		}

		private void OnOutlineChanged(object sender, ChangeEventArgs e)
		{
			globalsView.r(e);
		}
	}
}
