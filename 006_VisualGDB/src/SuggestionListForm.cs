/*
 * A borderless popup that lists projects (name, path, icon, bold when loaded), narrows or reorders
 * them as the user types, and shows the selected entry's Version text in a companion form beside
 * its row. LoadSuggestions fills the view and keeps a full copy in allItems. FilterSuggestions
 * either selects an exact or prefix match, or moves fuzzy matches to the top and greys the rest.
 * ShowOnAllItems puts the full copy back. Every visibility change is passed to the view's
 * Controller through SetSuggestionVisible, which drops repeated values.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

internal partial class SuggestionListForm : Form
{
	/// <summary>
	/// Every loaded item in load order; ShowOnAllItems rebuilds the view from it after
	/// FilterSuggestions has reordered and greyed items.
	/// </summary>
	List<ListViewItem> allItems;
	/// <summary>
	/// True while matched items sit on top in black and the rest are grey; ShowOnAllItems only acts
	/// while it is set, and it clears it.
	/// </summary>
	bool incrementalModeOn;
	/// <summary>
	/// Set while the selection handler shows the description form, so the Deactivate that results
	/// does not hide this list.
	/// </summary>
	bool hidingForControlChangedFocus;
	/// <summary>
	/// The last value passed to Controller.SetVisible.
	/// </summary>
	bool isShownForm;
	
	/// <summary>
	/// Any platform other than Unix or MacOSX counts as Windows.
	/// </summary>
	internal static bool IsWindowsPlatform()
	{
		PlatformID platformId = Environment.OSVersion.Platform;
		return platformId != PlatformID.Unix && platformId != PlatformID.MacOSX;
	}
	
	public SuggestionListForm(IWindowHost src, bool isSorted)
	{
		InitializeComponent();
		
		// Replaces the designer's fixed Ascending order.
		listView1.Sorting = isSorted ? System.Windows.Forms.SortOrder.Ascending : System.Windows.Forms.SortOrder.None;
		
		listView1.Controller = src;
		
		// Off Windows the icons go to SmallImageList instead of StateImageList; items set both
		// indices, so either list finds the right image.
		if (!IsWindowsPlatform())
		{
			listView1.StateImageList = null;
			listView1.SmallImageList = imageList1;
		}
	}
	
	/// <summary>
	/// Public field backing AutoSelect; the selection handler reads it directly.
	/// </summary>
	public bool AutoSelectEnabled = true;
	/// <summary>
	/// If is true, then selected command information form is shown near suggestion list.
	/// </summary>
	public bool AutoSelect
	{
		get { return AutoSelectEnabled; }
		set { AutoSelectEnabled = value; }
	}
	
	DropDownList2 commandDescriptionForm = new DropDownList2();
	
	/// <summary>
	/// Used by FilterSuggestions for its exact and prefix checks.
	/// </summary>
	public StringComparer Comparer = StringComparer.CurrentCultureIgnoreCase;
	
	public Color ListBackColor
	{
		get { return listView1.BackColor; }
		set { listView1.BackColor = value; }
	}
	
	#region Suggestion list building

	internal void LoadSuggestions(ISuggestionList commandList)
	{
		imageList1.Images.Clear();
		
		foreach (Image img in commandList.ImageList)
			imageList1.Images.Add(img);
		
		allItems = new List<ListViewItem>();
		foreach (IProjectInfo curItem in commandList.Items)
		{
			ListViewItem item = new ListViewItem(curItem.Name);
			if (curItem.IsLoaded)
				item.Font = new Font(item.Font, FontStyle.Bold);

			// Id serves as the index into imageList1, which is filled from commandList.ImageList
			// in the same order just above.
			item.ImageIndex = curItem.Id;
			item.StateImageIndex = curItem.Id;
			// The path fills the second column, headed "Description".
			item.SubItems.Add(curItem.Path);
			// The selection handler and SuggestionListView read the IProjectInfo back from Tag.
			item.Tag = curItem;
			listView1.Items.Add(item);
			allItems.Add(item);
		}
		
		listView1.Sort();
	}
	
	#endregion
	
	/// <summary>
	/// Selection is cleared first, so an index past the end leaves nothing selected.
	/// </summary>
	private void ItemSelect(int index)
	{
		this.listView1.SelectedIndices.Clear();
		if (index >= this.listView1.Items.Count)
			return;
		
		this.listView1.Items[index].Selected = this.listView1.Items[index].Focused = true;
		this.listView1.Items[index].EnsureVisible();
	}
	
	public void FocusListView()
	{
		Focus();
		listView1.Focus();
	}
	
	/// <summary>
	/// Starts a new word at index 0 and at each uppercase letter or digit, so every digit forms its
	/// own word: "LoadFile2Go" gives Load, File, 2, Go. An empty string gives an empty array.
	/// </summary>
	private string[] GetCamelCaseWords(string text)
	{
		int start = 0;
		var result = new List<string>();
		int i = 0;
		for (; i < text.Length; ++i)
		{
			if (System.Char.IsUpper(text[i]) || (i == 0) || System.Char.IsDigit(text[i]))
			{
				if (start < i)
					result.Add(text.Substring(start, i-start));
				start = i;
			}
			else if (text[i] == '_')
			{
				if (start < i)
					result.Add(text.Substring(start, i-start));
				start = i+1;
				while (start < text.Length && text[start] != '_')
					++start;
			}
		}
		
		if (start < i)
			result.Add(text.Substring(start, i-start));
		
		return result.ToArray();
	}
	
	private void ShowOnAllItems(string text)
	{
		if (!incrementalModeOn)
			return;
		
		incrementalModeOn = false;
		
		this.listView1.Items.Clear();
		foreach (ListViewItem item in allItems)
		{
			item.ForeColor = listView1.ForeColor;
			this.listView1.Items.Add(item);
		}
		
		FilterSuggestions(text, false);
	}
	
	/// <summary>
	/// Case-sensitive substring hits are added before case-insensitive ones, so hits with matching
	/// case rank higher; items already in the list are skipped.
	/// </summary>
	private void FirstSimpleSearch(string text, List<ListViewItem> itemList)
	{
		for (int i = 0; i < listView1.Items.Count; ++i)
			if (listView1.Items[i].Text.IndexOf(text) != -1 &&
			    !itemList.Contains(listView1.Items[i])
			   )
				itemList.Add(listView1.Items[i]);
		
		for (int i = 0; i < listView1.Items.Count; ++i)
			if (listView1.Items[i].Text.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) != -1 &&
			    !itemList.Contains(listView1.Items[i])
			   )
				itemList.Add(listView1.Items[i]);
	}
	
	/// <summary>
	/// Ranks items in four tiers and appends them to matchedItems without duplicates. The tiers
	/// are, in order: initials equal to the text, initials starting with it, a word equal to it,
	/// and a word starting with it. Initials are the uppercased first letters of the words, so
	/// "LoadFile2Go" gives "LF2G". The initials checks are case-sensitive and the word checks are
	/// not. Returns the first exact-initials item, else the first exact-word item, else null.
	/// </summary>
	private ListViewItem FirstCamelCaseSearch(string searchText, List<ListViewItem> matchedItems)
	{
		List<ListViewItem> exactCamelCaseMatches = new List<ListViewItem>();
		List<ListViewItem> startCamelCaseMatches = new List<ListViewItem>();
		List<ListViewItem> exactWordMatches = new List<ListViewItem>();
		List<ListViewItem> startWordMatches = new List<ListViewItem>();
		
		for (int i = 0; i < listView1.Items.Count; ++i)
		{
			string[] words = GetCamelCaseWords(listView1.Items[i].Text);
			string res = "";
			foreach (string w in words)
				res += char.ToUpper(w[0]);
			
			foreach (string w in words)
			{
				if ( StringComparer.CurrentCultureIgnoreCase.Compare(w, searchText) == 0 )
					exactWordMatches.Add(listView1.Items[i]);
				
				if ( w.StartsWith(searchText, System.StringComparison.CurrentCultureIgnoreCase) )
					startWordMatches.Add(listView1.Items[i]);
			}
			
			if (res == searchText)
				exactCamelCaseMatches.Add(listView1.Items[i]);
			if (res.StartsWith(searchText))
				startCamelCaseMatches.Add(listView1.Items[i]);
		}
		
		ListViewItem preferedItem = null;
		if (exactCamelCaseMatches.Count > 0)
			preferedItem = exactCamelCaseMatches[0];
		else if (exactWordMatches.Count > 0)
			preferedItem = exactWordMatches[0];
		
		foreach (var item in exactCamelCaseMatches)
			if (!matchedItems.Contains(item))
				matchedItems.Add(item);

		foreach (var item in startCamelCaseMatches)
			if (!matchedItems.Contains(item))
				matchedItems.Add(item);

		foreach (var item in exactWordMatches)
			if (!matchedItems.Contains(item))
				matchedItems.Add(item);

		foreach (var item in startWordMatches)
			if (!matchedItems.Contains(item))
				matchedItems.Add(item);
		
		return preferedItem;
	}
	
	/// <summary>
	/// The indices found here refer to the list as it stands, which may be in incremental order;
	/// ShowOnAllItems then restores the full list and filters again with includeFullMatch false, so
	/// the match is selected again in the restored list.
	/// </summary>
	internal void FilterSuggestions(string text, bool includeFullMatch)
	{
		int oldIndex = 0;
		int i;

		for (i = 0; i < listView1.Items.Count; ++i)
		{
			if (Comparer.Compare(listView1.Items[i].Text, text) == 0)
			{
				ItemSelect(i);
				ShowOnAllItems(text);
				return;
			}
		}
		
		// oldIndex ends at the last item that sorts before the text. With items abc, abd, xyz and
		// the text "abz", no item has "abz" as a prefix and oldIndex is 1, which the fallback
		// selects.
		for (i = 0; i < listView1.Items.Count; ++i)
		{
			string itemText = listView1.Items[i].Text;
			
			if ( Comparer.Compare(itemText, text) < 0 )
				oldIndex = i;
			
			if (itemText.Length >= text.Length && 
			    Comparer.Compare(itemText.Substring(0, text.Length), text) == 0)
			{
				ItemSelect(i);
				ShowOnAllItems(text);
				return;
			}
		}
		
		// Fuzzy matching runs only when the caller asks for it; otherwise matchedItems stays empty
		// and the else branch below restores the full list.
		List<ListViewItem> matchedItems = new List<ListViewItem>();
		ListViewItem firstHighlightingSuggestion = null;
		if (includeFullMatch)
		{
			firstHighlightingSuggestion = FirstCamelCaseSearch(text, matchedItems);
			FirstSimpleSearch(text, matchedItems);
		}
		
		if (firstHighlightingSuggestion != null)
		{
			matchedItems.Remove(firstHighlightingSuggestion);
			matchedItems.Insert(0, firstHighlightingSuggestion);
		}
		
		int itemsMatchedCount = 0;
		
		if (matchedItems.Count != 0)
		{
			// Matched items are removed, then inserted at the top in rank order, with the
			// preferred item first.
			foreach (ListViewItem item in matchedItems)
				item.Remove();
			
			foreach (ListViewItem item in matchedItems)
				listView1.Items.Insert(itemsMatchedCount++, item);
			
			ItemSelect(0);
			
			for (i = 0; i < listView1.Items.Count; ++i)
				listView1.Items[i].ForeColor = 
					i < itemsMatchedCount ? Color.Black : Color.DarkGray;
		
			incrementalModeOn = true;
		}
		else
		{
			ShowOnAllItems(text);
			ItemSelect(oldIndex);
		}
	}
	
	/// <summary>
	/// Shows the selected item's Version as the long text, with Description as the extra text, or
	/// turns off shortening when Description is null. An empty Version hides the description form
	/// instead.
	/// </summary>
	private void listView1_SelectedIndexChanged(object sender, EventArgs e)
	{
		if (AutoSelectEnabled && listView1.SelectedIndices.Count > 0)
		{
			hidingForControlChangedFocus = true;
			
			string description = (listView1.Items[listView1.SelectedIndices[0]].Tag as IProjectInfo).Version;
			if (description != "")
			{
				string additionText = (listView1.Items[listView1.SelectedIndices[0]].Tag as IProjectInfo).Description;
				if (additionText == null)
					commandDescriptionForm.shortenLongText = false;
				else
					commandDescriptionForm.extraLongText = additionText;
			}
			
			commandDescriptionForm.LongText = description;
			
			if (description != "")
			{
				// The form is placed at the selected row's Y position, then this form is activated
				// and the list refocused so that typing still reaches the list.
				commandDescriptionForm.Show(this, listView1.Items[listView1.SelectedIndices[0]].Position.Y, true);
				this.Activate();
				FocusListView();
			}
			else
			{
				if (commandDescriptionForm.Visible)
					commandDescriptionForm.Hide();
			}
			
			hidingForControlChangedFocus = false;
		}
	}
	
	/// <summary>
	/// Runs on Deactivate and always reports the list as hidden; Activated reports it visible
	/// again.
	/// </summary>
	private void OnLostFocus(object sender, EventArgs e)
	{
		if (!hidingForControlChangedFocus)
			this.Hide();
		SetSuggestionVisible(false);
	}
	
	/// <summary>
	/// base.OnVisibleChanged raises VisibleChanged, so SuggestionListFormVisibleChanged runs before
	/// the new state is passed on.
	/// </summary>
	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);
		SetSuggestionVisible(Visible);
	}
	
	private void SuggestionListFormVisibleChanged(object sender, EventArgs e)
	{
		if (!Visible && commandDescriptionForm.Visible)
			commandDescriptionForm.Hide();
	}
	
	/// <summary>
	/// Width 100 with 16-pixel icons becomes 121, so the column is 131 and the form 156. Height is
	/// Font.Height times the item count, capped at maxHeight, plus 20: with a 13-pixel font, 30
	/// items and maxHeight 200, the form is 220.
	/// </summary>
	public void ResizeToFit(int width, int heightWithoutDescriptionText, int maxHeight)
	{
		if (imageList1.Images.Count > 0)
			width += imageList1.Images[0].Width + 5;
		
		//Set width listView. PLUS offset hachka.
		this.listView1.Columns[0].Width = width + 10;
		
		//Set width form. PLUS offset hachka.
		this.Width = width + 35;
		
		if (heightWithoutDescriptionText == 0)
			this.listView1.Columns[1].Width = 0;
		
		//Calculete need height.
		int needHeight = Font.Height * this.listView1.Items.Count;
		if (needHeight > maxHeight)
			needHeight = maxHeight;
		
		//Set height form. PLUS offset hachka.
		this.Height = needHeight + 20;
	}

	public void ConfirmSelection()
	{
		listView1.AcceptSelected();
	}
	
	void OnSuggestionListActivated(object sender, EventArgs e)
	{
		SetSuggestionVisible(true);
	}
	
	void OnFormClosed(object sender, FormClosedEventArgs e)
	{
		SetSuggestionVisible(false);
	}
	
	/// <summary>
	/// Calls Controller.SetVisible only when the value differs from the last one sent.
	/// </summary>
	internal void SetSuggestionVisible(bool value)
	{
		if (value == isShownForm)
			return;
		
		listView1.Controller.SetVisible(value);
		this.isShownForm = value;
	}
}
