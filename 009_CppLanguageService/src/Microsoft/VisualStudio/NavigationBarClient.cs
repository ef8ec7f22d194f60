/*
 * Feeds a Visual Studio dropdown bar with up to three combos: an optional translation-unit combo,
 * present only when a translation-unit array was given, then a scope combo, then a method combo
 * listing the selected scope's leaves. The shell calls the Get methods to fill each combo by
 * index, and GetEntryKind turns that index into a kind by skipping the translation-unit slot. The
 * selected scope index is shared state: OnItemSelected and UpdateActiveScope set it, and every
 * method-combo query reads that scope's leaves. RefreshCombo does nothing until SetDropdownBar has
 * stored the bar.
 */
using System;
using System.Collections.Generic;
using GalleRio.GUI;
using GalleRio.Utils;
using GalleRio;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio
{
	class NavigationBarClient : IVsDropdownBarClient, IBaseNavigationBar, IDisposable
	{
		IVsDropdownBar dropdownBar;
		bool hasTranslationUnits;
		/// <summary>
		/// -1 means no scope is chosen; while this is out of range of scopes, the method combo
		/// reports zero entries, null text and image -1.
		/// </summary>
		int selectedScopeIndex;
		KeyValuePair<DocumentHandle, ScopeValue>[] translationUnits;
		/// <summary>
		/// Index into translationUnits that is selected in the first combo once SetDropdownBar
		/// runs; it is ignored if out of range.
		/// </summary>
		int currentTranslationUnit;
		IScopeItem[] scopes;
		readonly IntPtr imageList;
		private enum EntryKind
		{
			TranslationUnit = 0,
			Scope = 1,
			Method = 2,
		}
		/// <summary>
		/// With translation units, combo 0, 1 and 2 map to TranslationUnit, Scope and Method;
		/// without them, 0 is Scope and any other index, such as 1, is Method.
		/// </summary>
		EntryKind GetEntryKind(int a)
		{
			if (this.hasTranslationUnits)
			{
				if (a == 0)
					return EntryKind.TranslationUnit;
				--a;
			}
			if (a == 0)
				return EntryKind.Scope;
			return EntryKind.Method;
		}
		public NavigationBarClient(SourceFileSession session, KeyValuePair<DocumentHandle, ScopeValue>[] syms, int current, IntPtr images)
		{
			// A null array means there is no translation-unit combo, which moves the scope and
			// method combos down one index.
			hasTranslationUnits = syms != null;
			this.translationUnits = syms;
			selectedScopeIndex = -1;
			imageList = images;
			currentTranslationUnit = current;
		}
		public int GetComboAttributes(int a, out uint entryCount, out uint entryType, out IntPtr images)
		{
			entryType = (uint)(DROPDOWNENTRYTYPE.ENTRY_TEXT | DROPDOWNENTRYTYPE.ENTRY_IMAGE);
			entryCount = 0;
			IScopeItem[] aamembers = this.scopes;
			int selectedScope = selectedScopeIndex;
			switch (GetEntryKind(a))
			{
				case EntryKind.Scope:
					entryCount = (uint)(aamembers != null ? aamembers.Length : 0);
					break;
				case EntryKind.Method:
					if (selectedScope < 0 || selectedScope >= (aamembers != null ? aamembers.Length : 0) || aamembers[selectedScope].Leaves == null)
						entryCount = 0;
					else
						entryCount = (uint)aamembers[selectedScope].Leaves.Length;
					break;
				case EntryKind.TranslationUnit:
					// Translation-unit entries are text only, so the shared image list is not
					// drawn for them.
					entryType = (uint)DROPDOWNENTRYTYPE.ENTRY_TEXT;
					if (translationUnits != null)
						entryCount = (uint)translationUnits.Length;
					break;
			}
			images = imageList;
			return 0;
		}
		public int GetComboTipText(int id, out string b)
		{
			switch (GetEntryKind(id))
			{
				case EntryKind.TranslationUnit:
					b = "Translation Unit";
					break;
				case EntryKind.Scope:
					b = "Scope";
					break;
				case EntryKind.Method:
					b = "Method";
					break;
				default:
					b = null;
					return unchecked((int)0x80070057);
			}
			return 0;
		}
		public int GetEntryAttributes(int type, int option, out uint opt)
		{
			opt = 0;
			return unchecked((int)0x80004001);
		}
		public int GetEntryImage(int a, int option, out int b)
		{
			EntryKind kind;
			kind = GetEntryKind(a);
			switch (kind)
			{
				case EntryKind.Scope:
					// GetScope falls back to the selected scope for a negative option and returns
					// null for a scope whose Leaves is null, so such a scope shows image -1.
					b = ((ILeafItem)this.GetScope(option))?.ImageIndex ?? -1;
					break;
				case EntryKind.Method:
					IScopeItem scope;
					scope = this.GetScope();
					if (scope == null || scope.Leaves == null || option < 0 || option >= scope.Leaves.Length)
						b = -1;
					else
						b = scope.Leaves[option].ImageIndex;
					break;
				default:
					b = -1;
					return unchecked((int)0x80004005);
			}
			return 0;
		}
		private IScopeItem GetScope(int a = -1)
		{
			if (a < 0)
				a = this.selectedScopeIndex;
			IScopeItem[] aamembers;
			aamembers = this.scopes;
			if (aamembers == null || a < 0 || a >= aamembers.Length || aamembers[a].Leaves == null)
				return null;
			return aamembers[a];
		}
		public int GetEntryText(int id, int a, out string text)
		{
			EntryKind id2;
			id2 = GetEntryKind(id);
			switch (id2)
			{
				case EntryKind.Scope:
					// Same lookup as GetEntryImage: a scope whose Leaves is null yields null text.
					text = ((ILeafItem)this.GetScope(a))?.Text;
					break;
				case EntryKind.Method:
					IScopeItem dd;
					dd = this.GetScope();
					if (dd == null || dd.Leaves == null || a < 0 || a >= dd.Leaves.Length)
						text = null;
					else
						text = dd.Leaves[a].Text;
					break;
				case EntryKind.TranslationUnit:
					if (this.translationUnits != null && a >= 0 && a < this.translationUnits.Length)
						text = this.translationUnits[a].Key.GetFileName(true);
					else
						text = null;
					break;
				default:
					text = null;
					return unchecked((int)0x80004005);
			}
			return 0;
		}
		public int OnComboGetFocus(int sel)
		{
			return 0;
		}
		public int OnItemChosen(int i, int item)
		{
			return 0;
		}
		public int OnItemSelected(int type, int id)
		{
			EntryKind comboSel;
			comboSel = GetEntryKind(type);
			switch (comboSel)
			{
				case EntryKind.Scope:
					// The method combo is refreshed with its first entry selected before listeners
					// hear of the change; the scope they receive is null when the index is invalid
					// or the scope has no leaves.
					selectedScopeIndex = id;
					RefreshCombo(EntryKind.Method, 0);
					if (SelectedScopeChanged != null)
						SelectedScopeChanged(this, this.GetScope());
					break;
				case EntryKind.Method:
					IScopeItem scope;
					scope = this.GetScope();
					// Listeners get the leaf index only when it lies within the selected scope's
					// leaves.
					if (scope != null && scope.Leaves != null && id >= 0 && id < scope.Leaves.Length && SelectedLeafChanged != null)
						SelectedLeafChanged(this, scope, id);
					break;
				case EntryKind.TranslationUnit:
					break;
			}
			return 0;
		}
		public int SetDropdownBar(IVsDropdownBar pDropdownBar)
		{
			this.dropdownBar = pDropdownBar;
			// Selects the starting translation unit here, because RefreshCombo does nothing until
			// the bar is stored.
			if (this.hasTranslationUnits && translationUnits != null && currentTranslationUnit >= 0 && currentTranslationUnit < translationUnits.Length)
				this.RefreshCombo(EntryKind.TranslationUnit, currentTranslationUnit);
			return 0;
		}
		public void Dispose()
		{
		}
		void RefreshCombo(EntryKind kind, int selection)
		{
			int funcId;
			IVsDropdownBar hr2;
			hr2 = dropdownBar;
			if (hr2 == null)
				return;
			switch (kind)
			{
				case EntryKind.Scope:
					funcId = 0;
					break;
				case EntryKind.Method:
					funcId = 1;
					break;
				default:
					funcId = 0;
					break;
			}
			// For example, with translation units, Method maps to combo 1 and is moved to 2, while
			// the translation-unit combo stays at 0.
			if (kind != EntryKind.TranslationUnit && hasTranslationUnits)
				funcId++;
			hr2.RefreshCombo(funcId, selection);
		}
		public void SetScopeList(IEnumerable<IScopeItem> scopes, IViewConfiguration view)
		{
			// Only the array is replaced; the selected index and the combos stay as they are until
			// a refresh such as UpdateActiveScope.
			this.scopes = CollectionHelpers.ToArray(scopes);
		}
		public void UpdateActiveScope(int iScope, int iFunc)
		{
			// The stored index is updated before both refreshes, so the callbacks made during
			// them see the new scope.
			this.selectedScopeIndex = iScope;
			// The scope combo is refreshed first, then the method combo, whose entry count now
			// comes from the new scope's leaves.
			this.RefreshCombo(EntryKind.Scope, iScope);
			this.RefreshCombo(EntryKind.Method, iFunc);
		}
		public event ScopeChangedEventHandler SelectedScopeChanged;
		public event QuickButtonPressedHandler QuickButtonPressed;
		public event LeafChangedEventHandler SelectedLeafChanged;
	}
}
