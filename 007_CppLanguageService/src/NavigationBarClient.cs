/*
 * Serves Visual Studio's dropdown bar from an array of ScopeItem objects and the index of the
 * selected scope. GetId translates combo indexes to levels: when configuration pairs are supplied,
 * combo 0 lists translation units and the scope and method combos shift right by one. Visual
 * Studio queries counts, texts and images through the client methods. Selecting a scope records
 * it, refreshes the method combo and raises SelectedScopeChanged, while selecting a method raises
 * SelectedLeafChanged. SetScopeList and UpdateActiveScope are how the owner pushes new data and
 * positions in.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio.GUI;
using ZalmeZa;

// Exposes the scope items and their leaves in a dropdown bar of Visual Studio
class NavigationBarClient : IVsDropdownBarClient, IBaseNavigationBar, System.IDisposable
{
	/// <summary>
	/// With the translation unit combo present, 0 maps to TranslationUnit, 1 to Scope and 2 to
	/// Method; without it, 0 is Scope and any other index is Method.
	/// </summary>
	private ComboLevel GetId(int iCombo)
	{
		if (hasAdditionalCombo)
		{
			if (iCombo == 0)
				return ComboLevel.TranslationUnit;
			iCombo--;
		}

		if (iCombo == 0)
			return ComboLevel.Scope;
		else
			return ComboLevel.Method;
	}

	public event ScopeChangedEventHandler SelectedScopeChanged;
	public event QuickButtonPressedHandler QuickButtonPressed;
	public event LeafChangedEventHandler SelectedLeafChanged;

	private enum ComboLevel { TranslationUnit = 0, Scope = 1, Method = 2 };

	private bool hasAdditionalCombo;
	private int selectedScope;
	private KeyValuePair<FileIdentity, r82> [] configs;
	private int currentConfig;
	private IVsDropdownBar dropdownBar;
	private ScopeItem[] items;
	private readonly System.IntPtr imagesHandle;

	public NavigationBarClient(SourceFileSession cmd, KeyValuePair<FileIdentity, r82> [] configs, int currentConfig, System.IntPtr imagesHandle)
	{
		hasAdditionalCombo = (configs != null);
		this.configs = configs;
		selectedScope = -1;
		this.imagesHandle = imagesHandle;
		this.currentConfig = currentConfig;
	}

	#region IVsDropDownBarClient Members

	public int GetComboAttributes(int iCombo, out uint pcEntries, out uint pAttr, out System.IntPtr pListImageList)
	{
		pAttr = 5;

		pcEntries = 0;
		// items and selectedScope are read once into locals so every check below works on the same
		// snapshot even if SetScopeList replaces the array meanwhile.
		var items = this.items;
		int sScope = selectedScope;
		switch (GetId(iCombo))
		{
			case ComboLevel.Scope:
				pcEntries = (uint)(items?.Length ?? 0);
				break;
			case ComboLevel.Method:
				// The method combo is empty when no scope is selected (-1), when the index is past
				// the array, or when the scope has no leaves.
				if (sScope < 0 || sScope >= (items?.Length ?? 0) || items[sScope].Leaves == null)
					pcEntries = 0;
				else
					pcEntries = (uint)items[sScope].Leaves.Length;
				break;
			case ComboLevel.TranslationUnit:
				pAttr = 1;
				if (configs != null)
					pcEntries = (uint)configs.Length;
				break;
		}

		pListImageList = imagesHandle;

		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public int GetComboTipText(int iCombo, out string pbstrTipText)
	{
		switch (GetId(iCombo))
		{
			case ComboLevel.TranslationUnit:
				pbstrTipText = "Translation Unit";
				break;
			case ComboLevel.Scope:
				pbstrTipText = "Scope";
				break;
			case ComboLevel.Method:
				pbstrTipText = "Method";
				break;
			default:
				pbstrTipText = null;
				return Microsoft.VisualStudio.VSConstants.E_INVALIDARG;
		}
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public int GetEntryAttributes(int iCombo, int iIndex, out uint pAttr)
	{
		pAttr = 0;
		return Microsoft.VisualStudio.VSConstants.E_NOTIMPL;
	}

	public int GetEntryImage(int iCombo, int iIndex, out int piImageIndex)
	{
		var id = GetId(iCombo);
		switch (id)
		{
			case ComboLevel.Scope:
				// GetItems returns null for a scope without leaves or an out-of-range index, so
				// such scopes show image -1; a negative iIndex falls back to the selected scope.
				piImageIndex = ((LeafItem)GetItems(iIndex))?.ImageIndex ?? -1;
				break;
			case ComboLevel.Method:
				{
					var curItem = GetItems();
					if (curItem == null || curItem.Leaves == null || iIndex < 0 || iIndex >= curItem.Leaves.Length)
						piImageIndex = -1;
					else
						piImageIndex = curItem.Leaves[iIndex].ImageIndex;
				}
				break;
			// The translation unit combo reaches this branch, so its entries have no image and the
			// call reports E_FAIL.
			default:
				piImageIndex = -1;
				return Microsoft.VisualStudio.VSConstants.E_FAIL;
		}
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	/// <summary>
	/// Returns null not only for invalid indexes but also for a scope whose Leaves is null, so
	/// callers treat leafless scopes as missing.
	/// </summary>
	private ScopeItem GetItems(int idx = -1)
	{
		if (idx < 0)
			idx = selectedScope;
		var items = this.items;
		if (items == null || idx < 0 ||  idx >= items.Length || items[idx].Leaves == null)
			return null;

		return items[idx];
	}

	public int GetEntryText(int iCombo, int iIndex, out string ppszText)
	{
		var id = GetId(iCombo);
		switch (id)
		{
			case ComboLevel.Scope:
				ppszText = ((LeafItem)GetItems(iIndex))?.Text;
				break;
			case ComboLevel.Method:
				{
					var curItem = GetItems();
					if (curItem == null || curItem.Leaves == null || iIndex < 0 || iIndex >= curItem.Leaves.Length)
						ppszText = null;
					else
						ppszText = curItem.Leaves[iIndex].Text;
				}
				break;
			case ComboLevel.TranslationUnit:
				if (configs != null && iIndex >= 0 && iIndex < configs.Length)
					ppszText = configs[iIndex].Key.f(true);
				else
					ppszText = null;
				break;
			default:
				ppszText = null;
				return Microsoft.VisualStudio.VSConstants.E_FAIL;
		}
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public int OnComboGetFocus(int iCombo)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public int OnItemChosen(int iCombo, int iIndex)
	{
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public int OnItemSelected(int iComboId, int iIndex)
	{
		var id = GetId(iComboId);
		switch (id)
		{
			case ComboLevel.Scope:
				// The index is stored before the refresh so the method combo is recounted against
				// the new scope, and that combo's selection is reset to entry 0.
				selectedScope = iIndex;
				RefreshCombo(ComboLevel.Method, 0);
				// Raised with null when the new scope has no leaves or the index is out of range.
				SelectedScopeChanged?.Invoke(this, GetItems());
				break;

			case ComboLevel.Method:
				var curItem = GetItems();
				// Out-of-range indexes are ignored without raising the event.
				if (curItem != null && curItem.Leaves != null && iIndex >= 0 && iIndex < curItem.Leaves.Length && SelectedLeafChanged != null)
					SelectedLeafChanged(this, curItem, iIndex);
				break;

			case ComboLevel.TranslationUnit:
				break;
		}

		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public int SetDropdownBar(IVsDropdownBar pDropdownBar)
	{
		dropdownBar = pDropdownBar;
		// Preselects the current translation unit only when its index lies inside configs.
		if (hasAdditionalCombo && configs != null && currentConfig >= 0 && currentConfig < configs.Length)
			RefreshCombo(ComboLevel.TranslationUnit, currentConfig);
		return Microsoft.VisualStudio.VSConstants.S_OK;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Maps a level back to the bar's combo index, the inverse of GetId. TranslationUnit is always
	/// 0, and Scope and Method move up by one when that combo exists, so Method is 2 with it and 1
	/// without it.
	/// </summary>
	private void RefreshCombo(ComboLevel cmb, int idx)
	{
		int cmbId = 0;
		switch (cmb)
		{
			case ComboLevel.Scope:
				cmbId = 0;
				break;
			case ComboLevel.Method:
				cmbId = 1;
				break;
		}
		if (cmb != ComboLevel.TranslationUnit && hasAdditionalCombo)
			cmbId++;

		// The bar reference is copied once so the null check and the call see the same object;
		// before SetDropdownBar runs it is null and refreshes are skipped.
		IVsDropdownBar localDBB = dropdownBar;
		if (localDBB == null)
			return;    // disposed
		localDBB.RefreshCombo(cmbId, idx);
	}

	#endregion // IVsDropDownBarClient Members

	public void SetScopeList(IEnumerable<ScopeItem> scopeItems)
	{
		// Only replaces the array; the combos change when they are refreshed and re-queried, as
		// UpdateActiveScope does.
		this.items = Enumerables.q<ScopeItem>(scopeItems);
	}

	public void UpdateActiveScope(int scope, int method)
	{
		// The scope is stored before the refresh, so the method combo's refresh counts the
		// entries of the new scope.
		selectedScope = scope;
		RefreshCombo(ComboLevel.Scope, scope);
		RefreshCombo(ComboLevel.Method, method);
	}
}
