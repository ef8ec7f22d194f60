/*
 * Owns the navigation bar of one code window and keeps it in step with the caret.
 * AttachToCodeWindow creates a NavigationBarClient dropdown, and EnableSmartBar may later replace
 * it with a smart bar from the engine. Both kinds are held in Smart1, and their scope and leaf
 * events navigate to offsets through configProj. UpdateContext stores the latest declaration tree
 * and configuration, after which SetupNaigationBar rebuilds the scope list and
 * GetCurrentScopeAndMethod finds the scope and method at the caret. That result is selected in the
 * bar and exposed as Target, and Dispose or detaching removes the bar.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio;
using System.Threading;
using GalleRio.GUI;
using System;
using System.Windows.Forms;
using ZalmeZa;

internal class NavigationBarController : IDisposable
{
	/// <summary>
	/// Holds either the dropdown client or the smart bar; the scope and leaf handlers are attached
	/// each time it is assigned.
	/// </summary>
	private IBaseNavigationBar Smart1;

	private readonly SourceFileSession cmd;

	private bool isSmart;

	private ImageList imageList;

	private IVsCodeWindow vsCodeWindow;

	/// <summary>
	/// Set by UpdateContext; together with configProj it is what GetCurrentScopeAndMethod reads,
	/// and both must be set before any scope can be found.
	/// </summary>
	private DeclarationTree.NavigationResult currentFileListResult;

	private FixItAnalysis configProj;

	private IVsDropdownBarManager manager;

	public NavigationBarController(SourceFileSession cmd)
	{
		this.cmd = cmd;
	}

	internal void AttachToCodeWindow(IVsCodeWindow vsCodeWindow, bool addNavigationBar, FileIdentity sourceFileName, KeyValuePair<FileIdentity, r82>[] configs)
	{
		if (addNavigationBar)
		{
			this.vsCodeWindow = vsCodeWindow;
			var ddbm = vsCodeWindow as IVsDropdownBarManager;

			int currentConfig = 0;
			if (configs != null)
				currentConfig = Enumerables.b1<KeyValuePair<FileIdentity, r82>>(configs, (_itm) => _itm.Key.Equals(sourceFileName));

			if (this.imageList == null)
				this.imageList = cmd.Host.EngineInstance.GetImageList();

			if (Smart1 == null && !cmd.Host.Settings.Other.HideAllNavigationBars)
			{
				var kob = new NavigationBarClient(cmd, configs, currentConfig, this.imageList.Handle);
				// Uses three combos when configurations exist and two otherwise, matching how
				// NavigationBarClient counts its combos through GetId.
				ddbm.AddDropdownBar((configs == null) ? 2 : 3, kob);
				this.manager = ddbm;
				this.Smart1 = kob;
				this.Smart1.SelectedScopeChanged += Kob_SelectedScopeChanged;
				this.Smart1.SelectedLeafChanged += Kob_SelectedLeafChanged;
			}
		}
		else
		{
			this.vsCodeWindow = null;
			// Exchange takes the bar out once, so a second detach finds null and neither disposes
			// nor removes the bar again; errors from removal are ignored.
			var v = System.Threading.Interlocked.Exchange(ref Smart1, null);
			((IDisposable)v)?.Dispose();
			if (v != null)
			{
				try { this.manager?.RemoveDropdownBar(); } catch { }
			}
		}
	}

	private void Kob_SelectedLeafChanged(IBaseNavigationBar sender, ScopeItem item, int methodIndex)
	{
		var _data = item.Tag as DeclarationTree.NavigationResult.NavigationGroup;
		// The leaf index is a position within the group's Items, because SetupNaigationBar built
		// each scope's leaves from those items in order.
		if (_data != null && methodIndex >= 0 && _data.Items != null && methodIndex < _data.Items.Count)
			cmd.NavigateToOffset(_data.Items[methodIndex].Declaration.StartOffset, configProj);
	}

	private void Kob_SelectedScopeChanged(IBaseNavigationBar sender, ScopeItem item)
	{
		var _data = item.Tag as DeclarationTree.NavigationResult.NavigationGroup;
		// allow to navigate to function prototype and end of scope...
		if (_data != null && (_data.StartOffset != 0 || _data.EndOffset != 0))
			cmd.NavigateToOffset(_data.StartOffset, configProj);
	}

	public NavigationTarget Target => currentScope;

	internal void UpdateContext(IVsTextView currentView, Microsoft.VisualStudio.Package.Source currentDcu, FixItAnalysis currentConfig, string makeData, DeclarationTree.NavigationResult fileList)
	{
		IBaseNavigationBar localS1 = Smart1;
		// The bar is rebuilt only when the configuration has j with non-null l, m and q, but the
		// smart bar context below is passed on even when it does not.
		if (localS1 != null && currentConfig != null && currentConfig.j != null && currentConfig.j.l != null && currentConfig.j.m != null && currentConfig.j.q != null)
		{
			this.currentFileListResult = fileList;
			this.configProj = currentConfig;
			try
			{
				// Exceptions here are swallowed, so a failed rebuild leaves the previous scope
				// list in place.
				SetupNaigationBar(currentView);
			}
			catch
			{ /*disposed, etc*/
			}
		}
		(localS1 as ISmartNavigationBar)?.SetContext(cmd?.ParserBackend?.ProjectFilePath, makeData, currentConfig?.f2, currentConfig?.u1);
	}

	private void SetupNaigationBar(IVsTextView view)
	{
		var _currentFileListResult = this.currentFileListResult;
		var _s1 = Smart1;
		if (_currentFileListResult == null || _s1 == null || view == null)
			return;

		view.GetCaretPos(out int curLine, out int curColData);
		// Each ScopeItem's Tag keeps its NavigationGroup and each LeafItem's Tag keeps its
		// NavigationItem, which the event handlers above read back.
		_s1.SetScopeList(Enumerables.Selector<DeclarationTree.NavigationResult.NavigationGroup, ScopeItem>(_currentFileListResult.Groups, (_dataItem) => new ScopeItem
		{
			Text = _dataItem.Title,
			ImageIndex = _dataItem.GetImageIndex(),
			Tag = _dataItem,
			Leaves = Enumerables.q<LeafItem>(Enumerables.m<DeclarationTree.NavigationResult.NavigationItem, LeafItem>(_dataItem.Items, _method => new LeafItem
			{
				Text = _method.Text,
				ImageIndex = _method.GetImageIndex(),
				Tag = _method
			}))
		}));
		// Computed with forceUpdate set, so the bar is updated immediately and the semicolon retry
		// is allowed.
		currentScope = GetCurrentScopeAndMethod(new SourceCoordinates(curLine, curColData), view, true, true);
	}

	private NavigationTarget GetCurrentScopeAndMethod(SourceCoordinates scc, IVsTextView view, bool forceUpdate, bool updateUI)
	{
		var curConfig = configProj;
		var ffd = currentFileListResult;

		if (curConfig == null || ffd == null)
			return null;

		// b1 turns the caret coordinates into an offset; -1 means they could not be mapped, and no
		// scope is selected.
		var curMethod = curConfig.b1(scc, SourceChangeTracker.MappingMode.b);
		if (curMethod == -1)
			return null;

		var foundListItem = -1;
		// Picks the innermost containing group, taken as the one with the largest StartOffset. For
		// groups spanning 0-500 and 100-300 and an offset of 150, the second group wins. It is
		// used only as a fallback when no method contains the offset.
		for (int i = 0; i < ffd.Groups.Length; i++)
		{
			var scope = ffd.Groups[i];
			if (scope.StartOffset <= curMethod && scope.EndOffset >= curMethod)
				if (foundListItem == -1 || ffd.Groups[foundListItem].StartOffset < ffd.Groups[i].StartOffset)
					foundListItem = i;
		}

		int selectedCurrentScope = -1;
		int selectedCurrentMethod = -1;
		DeclarationTree.DeclarationNode spp = null;
		// Makes at most two passes, the first with the caret offset and the second with the offset
		// of the line's first non-blank character. The first method whose declaration range
		// contains the offset wins, scanning groups and their items in order.
		for (int i = 0; i < 2; i++)
		{
			for (int scopeIndex = 0; scopeIndex < ffd.Groups.Length; scopeIndex++)
			{
				var scope = ffd.Groups[scopeIndex];
				for (int m = 0; m < scope.Items.Count; m++)
				{
					var method = scope.Items[m];
					if (method.Declaration.StartOffset <= curMethod && method.Declaration.EndOffset >= curMethod)
					{
						selectedCurrentScope = scopeIndex;
						selectedCurrentMethod = m;
						spp = method.Declaration;
						break;
					}
				}
				if (selectedCurrentMethod != -1)
					break;
			}

			if (selectedCurrentMethod != -1)
				break;

			if (i == 0 && forceUpdate)
			{
				// if the current line ends with a semicolon, retry the search from the first non-blank character of the line
				int closingCurlyBraceMethod = -1;
				// The text read runs only from column 0 to the caret, so the semicolon must be the
				// last non-blank character before the caret, not of the whole line.
				if (ErrorHandler.Succeeded(view.GetTextStream(scc.Line, 0, scc.Line, scc.CharOffset, out string lineContent)) && lineContent != null)
				{
					var idxCurlyBrace = lineContent.IndexOf(';');
					if (idxCurlyBrace != -1 && lineContent.Substring(idxCurlyBrace + 1).Trim().Length == 0)
					{
						var l = IndentationHelper.LeadingWhitespace(lineContent).Length;
						closingCurlyBraceMethod = curConfig.b1(new SourceCoordinates(scc.Line, l), SourceChangeTracker.MappingMode.b);
					}
				}
				// With no retry offset the second pass is skipped and the method index stays -1.
				if (closingCurlyBraceMethod == -1)
					break;

				curMethod = closingCurlyBraceMethod;
				continue;
			}
		}


		if (selectedCurrentScope == -1)
			selectedCurrentScope = (foundListItem != -1) ? foundListItem : ffd.Groups.Length - 1;

		var snb = Smart1;
		// below - when forceUpdate is set, we want immediate update, when it's reset (when position is not known yet), we want to always update it in async way
		if (snb != null)
		{
			if (forceUpdate)
				snb.UpdateActiveScope(selectedCurrentScope, selectedCurrentMethod);
			else
				cmd.ParserBackend.HostInstance.PostToUi(() => snb.UpdateActiveScope(selectedCurrentScope, selectedCurrentMethod));
		}

		// A target is returned only when a method was found and its EntityId is present in
		// TypeLookup; otherwise Target becomes null.
		if (spp != null && ffd.TypeLookup != null)
		{
			CallGraph.IdentifierName prname;
			if (ffd.TypeLookup.TryGetValue(spp.EntityId, out prname))
				return new NavigationTarget{Entity = spp, Symbols = prname, Context = curConfig};
			return null;
		}
		else
			return null;
	}

	/// <summary>
	/// Result of GetCurrentScopeAndMethod: the declaration at the caret, its entry from TypeLookup,
	/// and the configuration used to locate it.
	/// </summary>
	public class NavigationTarget
	{
		public DeclarationTree.DeclarationNode Entity;
		public CallGraph.IdentifierName Symbols;
		public FixItAnalysis Context;
	}

	internal void UpdateLeafTargets(IVsTextView view, Microsoft.VisualStudio.Package.Source dcu, SourceCoordinates scc)
	{
		// forceUpdate is set here too, so the bar's scope and method are updated synchronously
		// before the target list changes.
		currentScope = GetCurrentScopeAndMethod(scc, view, true, false);
		try
		{
			(Smart1 as ISmartNavigationBar)?.SetTargetList(null);
			if (SyntaxTokenSource.GetTokenKind(dcu.a(scc.Line, scc.CharOffset).a) == Tokenizer.TokenKind.IncludePath)
			{
				// The resolved path becomes a single leaf whose Tag is the path string, which
				// Smt_QuickButtonPressed later opens as a file.
				var includePath = CppCompletionSource.ResolveIncludePath(cmd, view, scc.Line, scc.CharOffset);
				(Smart1 as ISmartNavigationBar)?.SetTargetList(new LeafItem[1] { new LeafItem { Text = includePath, ImageIndex = cmd.Host.GetImageIndex(CppLanguageEngine.ImageIndex.f), Tag = includePath } });
			}
		}
		catch
		{
			/* ignore data extraction errors, it's UI only */
		}
	}

	NavigationTarget currentScope;

	internal void EnableSmartBar(IVsTextView vsTextView)
	{
		// isSmart is set only after the engine returns a bar, so a null result or an exception
		// before that point lets a later call try again.
		if (isSmart || !cmd.Host.Settings.Other.ShowSmartNavigationBar || cmd.Host.Settings.Other.HideAllNavigationBars)
			return;

		try
		{
			var smt = cmd.Host.EngineInstance.d1(vsTextView, vsCodeWindow);
			if (smt != null)
			{
				smt.ToggleCodeJumpsAnnotations += ToggleCodeAnnotations;
				smt.SetClangFormatFile(cmd?.FormatterName);
				isSmart = true;
				// The dropdown client is disposed and removed before the smart bar takes its
				// place, so one bar is shown.
				if (this.Smart1 != null)
				{
					((IDisposable)this.Smart1).Dispose();
					try { this.manager?.RemoveDropdownBar(); } catch { }
				}
				this.Smart1 = smt;
				this.Smart1.SelectedScopeChanged += Kob_SelectedScopeChanged;
				this.Smart1.SelectedLeafChanged += Kob_SelectedLeafChanged;
				smt.QuickButtonPressed += Smt_QuickButtonPressed;
				smt.GoToLineRequested += Smt_GoToLineRequested;
				// Fills the new bar from the last stored declaration tree; this does nothing if
				// UpdateContext has not stored one yet.
				SetupNaigationBar(vsTextView);
			}
		}
		catch { }
	}

	private void Smt_GoToLineRequested(object sender, string file, int line, int pos)
	{
		cmd.Host.NavigateToLocation(file, line, pos);
	}

	private void Smt_QuickButtonPressed(IBaseNavigationBar sender, QuickButtonType type, LeafItem method)
	{
		// Candidate tags come from ShowLeavesAsync and open the definition with mode j.a; string
		// tags come from UpdateLeafTargets and open the file with line and position -1.
		var _m = (method?.Tag) as JalsaVioBackend.CompletionCandidate;
		if (_m != null)
		{
			cmd.BeginNavigateToDefinition(_m.Item, CompletionResult2.j.a);
			return;
		}

		var file = method?.Tag as string;
		if (file != null)
		{
			cmd.Host.NavigateToLocation(file, -1, -1);
			return;
		}
	}

	public void ShowLeavesAsync(JalsaVioBackend.CompletionCandidate[] p)
	{
		// The target list is set on the UI thread through PostToUi; images use the same
		// kind-times-6 index as EntityItem.
		cmd.Host.PostToUi(() =>
		{
			(Smart1 as ISmartNavigationBar)?.SetTargetList(Enumerables.Selector<JalsaVioBackend.CompletionCandidate, LeafItem>(p, _entity => new LeafItem {Text = _entity.DisplayName, ImageIndex = (int)SymbolCompletionItem.MapTypeKind(_entity.Item.c) * 6, Tag = _entity}));
		});
	}

	public void Dispose()
	{
		try
		{
			// Errors from disposing or removal are ignored, and Smart1 is cleared so a second
			// Dispose does nothing.
			if (this.Smart1 != null)
			{
				((IDisposable)this.Smart1).Dispose();
				try { this.manager?.RemoveDropdownBar(); } catch { }
			}
			this.Smart1 = null;
		}
		catch { }
	}

	private void ToggleCodeAnnotations() => cmd?.ToggleFeature();
}
