/*
 * Shows a scrollable, read-only catalogue of property groups from which a whole group or a single
 * entry can be dragged out as PropertyGroup data. SetPropertyList or ApplyFilter first fills
 * groupStates with visibility flags. ComputeLayout then turns the visible groups and entries into
 * layoutItems, whose total height sets the scroll area. Painting hosts no live editors: one
 * shared, disabled template control per entry kind is reconfigured for each entry and drawn into a
 * per-group bitmap. Mouse moves hit-test layoutItems into selectedGroup/selectedEntry, which
 * decide what is drawn enabled, and a press followed by a move starts a drag from that selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using BSPEngine;
using MeldeTia.Tools;

public class AvailablePropertyPanel : DpiAwareUserControl
{
	/// <summary>
	/// One laid-out block. For a group, Top is in scrolled content coordinates and Children holds
	/// its visible entries; for an entry, Top is relative to its group's Top. Index points back
	/// into PropertyGroups or into the group's Properties, so hidden items leave gaps in the Index
	/// sequence.
	/// </summary>
	protected class LayoutItem
	{
		public int Index;
		public int Top;
		public int Height;
		public List<LayoutItem> Children = new List<LayoutItem>();
	}

	/// <summary>
	/// Filter result for one group; EntryStates runs parallel to the group's Properties, one flag
	/// per entry in the same order.
	/// </summary>
	protected class GroupState
	{
		public bool IsVisible;
		public List<bool> EntryStates = new List<bool>();
	}



	protected PropertyList propertyList;
	protected bool isDragging = false;
	protected PropertyGroup dragData;
	private IContainer components;
	protected static int ItemSpacing = 9;
	protected static int GroupSpacing = 6;
	/// <summary>
	/// The 28-pixel top inset keeps entries below the group header, which is drawn across the whole
	/// block.
	/// </summary>
	protected static Padding ContentPadding = new Padding(3, 28, 3, 6);
	/// <summary>
	/// Integer halving gives 4 pixels above and below each entry for hit testing, so in a 9-pixel
	/// gap the upper entry claims 4 pixels and the lower entry the rest.
	/// </summary>
	protected static Padding HitPadding = new Padding(0, ItemSpacing / 2, 0, ItemSpacing / 2);
	protected List<GroupState> groupStates = new List<GroupState>();
	protected List<LayoutItem> layoutItems = new List<LayoutItem>();


	public PropertyList Properties => propertyList;
	protected GroupHeaderLabel groupHeader = new GroupHeaderLabel();
	protected Label nameLabel = new Label();
	protected CheckBox boolEditor = new CheckBox();
	protected ComboBox enumEditor = new ComboBox();
	protected TextBox stringEditor = new TextBox();
	protected NumericUpDown integralEditor = new NumericUpDown();

	/// <summary>
	/// -1 means nothing is selected; a valid selectedGroup with selectedEntry -1 means the group as
	/// a whole is selected.
	/// </summary>
	protected int selectedGroup = -1;
	protected int selectedEntry = -1;

	public AvailablePropertyPanel()
	{
		this.InitializeComponent();
		// Template heights are fixed here because GetEditorHeight and ComputeLayout read them for
		// every entry.
		boolEditor.Height = boolEditor.PreferredSize.Height;
		nameLabel.Height = nameLabel.PreferredHeight;

		// Templates stay disabled so entries are drawn greyed out; painting enables them only
		// around the selected item and then disables them again.
		boolEditor.Enabled = enumEditor.Enabled = groupHeader.Enabled = nameLabel.Enabled = integralEditor.Enabled = stringEditor.Enabled = false;
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		SetStyle(ControlStyles.EnableNotifyMessage, true);
	}

	protected override void OnNotifyMessage(Message m)
	{
		if (m.Msg != 0x14)
			base.OnNotifyMessage(m);
	}

	/// <summary>
	/// A null or empty list leaves propertyList null, clears the layout and returns before scroll
	/// size is touched.
	/// </summary>
	public void SetPropertyList(PropertyList list)
	{
		propertyList = null;
		layoutItems.Clear();
		if (list == null || list.PropertyGroups.Count == 0)
			return;
		propertyList = list;
		// Group states must exist before ComputeLayout, which indexes groupStates for every group.
		BuildGroupStates(null);
		int height = ComputeLayout();
		AutoScrollMinSize = new Size(0, height);
	}

	/// <summary>
	/// Example: with Padding 3 and one group whose two entries are 20 and 17 high, the children get
	/// Tops 28 and 57, localY ends at 83, and the group height is 83 - 9 + 6 = 80. The returned
	/// total is then 3 + 80 + 6 - 6 + 3 = 86. A group with no visible entries still takes 28 - 9 +
	/// 6 = 25 pixels, and with no visible groups the result is 0.
	/// </summary>
	protected int ComputeLayout()
	{
		layoutItems.Clear();
		var padding = Padding;
		int y = padding.Top;
		for (int i = 0; i < propertyList.PropertyGroups.Count; ++i)
		{
			// Hidden groups get no layout item, so DrawForm and HitTest never see them.
			if (!groupStates[i].IsVisible)
				continue;

			layoutItems.Add(new LayoutItem { Index = i, Top = y });

			int localY = ContentPadding.Top;

			for (int j = 0; j < propertyList.PropertyGroups[i].Properties.Count; ++j)
			{
				if (!groupStates[i].EntryStates[j])
					continue;
				int height = GetEditorHeight(propertyList.PropertyGroups[i].Properties[j]);
				layoutItems[layoutItems.Count - 1].Children.Add(new LayoutItem { Index = j, Height = height, Top = localY });

				localY += height + ItemSpacing;
			}

			// Removes the spacing added after the last entry before adding the bottom inset; the
			// return below does the same for groups.
			int height1 = localY - ItemSpacing + ContentPadding.Bottom;
			layoutItems[layoutItems.Count - 1].Height = height1;

			y += height1 + GroupSpacing;
		}
		padding = Padding;
		return y - GroupSpacing + padding.Bottom;
	}

	/// <summary>
	/// With no keyword, every group and entry is visible. Otherwise each group gets a visible
	/// placeholder that ApplyFilterToGroup then fills in. propertyList must be set before this is
	/// called.
	/// </summary>
	protected void BuildGroupStates(string searchKeyword)
	{
		groupStates.Clear();

		if (string.IsNullOrEmpty(searchKeyword))
		{
			if (propertyList.PropertyGroups != null)
			{
				foreach (PropertyGroup g in propertyList.PropertyGroups)
				{
					groupStates.Add(new GroupState { IsVisible = true });
					if (g.Properties != null)
					{
						foreach (PropertyEntry e in g.Properties)
						{
							groupStates[groupStates.Count - 1].EntryStates.Add(true);
						}
					}
				}
			}
		}
		else if (propertyList.PropertyGroups != null)
		{
			for (int i = 0; i < propertyList.PropertyGroups.Count; ++i)
			{
				// ApplyFilterToGroup writes EntryStates through the last element of groupStates,
				// so the state for group i must be appended just before the call.
				groupStates.Add(new GroupState { IsVisible = true });
				ApplyFilterToGroup(i, searchKeyword);
			}
		}
	}

	/// <summary>
	/// Returns the width of the widest entry name, rounded up to whole pixels. Every entry counts,
	/// including filtered-out ones, so the label column keeps its width while filtering.
	/// </summary>
	protected static int MeasureLabelWidth(Graphics g, PropertyGroup group, Font font)
	{
		int width = 0;
		foreach (var property in group.Properties)
		{
			SizeF size = g.MeasureString(property.Name, font);
			int localWidth = (int)Math.Ceiling(size.Width);
			if (localWidth > width)
				width = localWidth;
		}
		return width;
	}

	/// <summary>
	/// Matching ignores case. A group whose name contains the keyword shows all its entries.
	/// Otherwise each entry is shown only if one of its searchable fields matches, and the group is
	/// visible only if at least one entry is. For keyword "uart", a group named "UART settings"
	/// shows everything.
	/// </summary>
	protected void ApplyFilterToGroup(int index, string searchKeyword)
	{
		string lowered = searchKeyword.ToLowerInvariant();
		var group = propertyList.PropertyGroups[index];
		if (group.Name.ToLowerInvariant().Contains(lowered))
		{
			groupStates[index].IsVisible = true;
			if (group.Properties != null)
			{
				foreach (PropertyEntry e in group.Properties)
				{
					groupStates[groupStates.Count - 1].EntryStates.Add(true);
				}
			}
			return;
		}

		bool visible = false;

		for (int i = 0; i < group.Properties.Count; ++i)
		{
			var property = group.Properties[i];
			// Here groupStates.Count - 1 and index address the same state, because
			// BuildGroupStates appends the state before calling.
			groupStates[groupStates.Count - 1].EntryStates.Add(MatchesFilter(property, lowered));
			visible |= groupStates[groupStates.Count - 1].EntryStates[groupStates[groupStates.Count - 1].EntryStates.Count - 1];
		}
		groupStates[index].IsVisible = visible;
	}

	protected bool MatchesFilter(PropertyEntry e, string lowered)
	{
		// True when any searchable field contains the lowered keyword; Find returns null when no
		// field matches.
		Predicate<string> matching = (s) => s.ToLower().Contains(lowered);
		string match = e.GetSearchableFields().Find(matching);
		return !String.IsNullOrEmpty(match);
	}

	/// <summary>
	/// Rebuilds visibility, layout and scroll height, then repaints; a null or empty keyword
	/// restores the full list. propertyList must already be set.
	/// </summary>
	public void ApplyFilter(string toFind)
	{
		BuildGroupStates(toFind);
		int height = ComputeLayout();
		AutoScrollMinSize = new Size(0, height);
		this.Invalidate();
	}

	/// <summary>
	/// Heights come from the shared templates, so all entries of one kind share a height; an entry
	/// of any other kind takes 0 pixels plus spacing.
	/// </summary>
	protected int GetEditorHeight(PropertyEntry entry)
	{
		if (entry is PropertyEntry.String)
			return stringEditor.Height;
		if (entry is PropertyEntry.Boolean)
			return boolEditor.Height;
		if (entry is PropertyEntry.Integral)
			return integralEditor.Height;
		if (entry is PropertyEntry.Enumerated)
			return enumEditor.Height;
		return 0;
	}

	private void DrawForm(object sender, PaintEventArgs e)
	{
		var offset = this.DisplayRectangle;
		var clientRectangle = this.ClientRectangle;
		// DisplayRectangle.Y turns negative as the view scrolls down, so minVisible..maxVisible is
		// the visible band in content coordinates. Groups are ordered by Top, so the loop skips
		// groups ending above the band and stops at the first one starting below it.
		int minVisible = -offset.Y + clientRectangle.Y;
		int maxVisible = -offset.Y + clientRectangle.Y + ClientRectangle.Height;

		foreach (var element in layoutItems)
		{
			if (element.Top + element.Height < minVisible)
				continue;
			if (element.Top > maxVisible)
				break;

			int i = element.Index;
			PropertyGroup group = propertyList.PropertyGroups[i];

			// A selected header enables every template for this group only, so the whole group is
			// drawn in the enabled look; the matching block after painting restores the disabled
			// state for the next group.
			if (i == selectedGroup && selectedEntry < 0)
				boolEditor.Enabled = enumEditor.Enabled = groupHeader.Enabled = nameLabel.Enabled = integralEditor.Enabled = stringEditor.Enabled = true;

			PaintGroup(e.Graphics, group, element, Padding.Left, DisplayRectangle.Width, minVisible, maxVisible);

			if (i == selectedGroup && selectedEntry < 0)
				boolEditor.Enabled = enumEditor.Enabled = groupHeader.Enabled = nameLabel.Enabled = integralEditor.Enabled = stringEditor.Enabled = false;
		}
	}

	/// <summary>
	/// Draws one group into an off-screen bitmap the size of its block. The header label fills the
	/// bitmap as background, visible entries are drawn on top at their relative Tops, and the
	/// bitmap is copied to the screen at the group's Top shifted by the scroll offset. Any
	/// exception while painting skips the group, and the bitmap is released in every case.
	/// </summary>
	protected void PaintGroup(Graphics g, PropertyGroup group, LayoutItem vpg, int canvasX, int canvasWidth, int minVisible, int maxVisible)
	{
		Bitmap background = null;
		try
		{
			background = new Bitmap(canvasWidth, vpg.Height);
			groupHeader.Size = background.Size;
			groupHeader.Text = group.Name;
			groupHeader.DrawToBitmap(background, new Rectangle(new Point(), background.Size));

			int maxLabelWidth = MeasureLabelWidth(g, group, this.Font);

			// Editors start one ItemSpacing to the right of the widest label, so labels and
			// editors line up in two columns across the group.
			int controlOffset = ContentPadding.Left + maxLabelWidth + ItemSpacing;

			for (int i = 0; i < vpg.Children.Count; ++i)
			{
				// Uses the same visible-band culling as DrawForm, with the entry's absolute Top
				// (group Top plus relative Top).
				if (vpg.Top + vpg.Children[i].Top + vpg.Children[i].Height < minVisible)
					continue;
				if (vpg.Top + vpg.Children[i].Top > maxVisible)
					break;

				PaintEntry(background, group.Properties[vpg.Children[i].Index], vpg.Children[i], controlOffset, maxLabelWidth, canvasWidth - ContentPadding.Left - ContentPadding.Right - maxLabelWidth - ItemSpacing, vpg.Index == selectedGroup && vpg.Children[i].Index == selectedEntry);
			}

			// Subtracting Padding.Top undoes the layout's starting offset, and DisplayRectangle.Y
			// applies the scroll position.
			g.DrawImage(background, new Point(canvasX, vpg.Top - Padding.Top + DisplayRectangle.Y - ClientRectangle.Y));
		}
		catch (Exception)
		{ }
		finally
		{
			background?.Dispose();
		}
	}

	/// <summary>
	/// Reconfigures the shared template for the entry's kind with the entry's defaults, then draws
	/// the label and the editor into target at the entry's relative Top. controlX - maxWidth -
	/// ItemSpacing puts the label at ContentPadding.Left. verticalOffset moves the label down 3, 1
	/// or 2 pixels for text, check-box and numeric editors. When focused is set, the label and
	/// editor are enabled for this one draw only.
	/// </summary>
	protected void PaintEntry(Bitmap target, PropertyEntry entry, LayoutItem visibleEntry, int controlX, int maxWidth, int controlWidth, bool focused)
	{
		Control control = null;
		int verticalOffset = 3;
		if (entry is PropertyEntry.String)
		{
			stringEditor.Text = ((PropertyEntry.String)entry).DefaultValue;
			control = stringEditor;
		}
		else if (entry is PropertyEntry.Boolean)
		{
			verticalOffset = 1;
			boolEditor.Checked = ((PropertyEntry.Boolean)entry).DefaultValue;
			control = boolEditor;
		}
		else if (entry is PropertyEntry.Integral)
		{
			verticalOffset = 2;
			var integral = entry as PropertyEntry.Integral;
			integralEditor.Maximum = integral.MaxValue;
			integralEditor.Minimum = integral.MinValue;
			integralEditor.Increment = ((integral.Increment == 0) ? 1 : integral.Increment);
			integralEditor.Value = integral.DefaultValue;
			control = integralEditor;
		}
		else if (entry is PropertyEntry.Enumerated)
		{
			var enumerated = entry as PropertyEntry.Enumerated;
			enumEditor.DropDownStyle = enumerated.AllowFreeEntry ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
			control = enumEditor;
		}
		nameLabel.Text = entry.Name;
		if (focused)
			nameLabel.Enabled = true;
		nameLabel.Width = maxWidth;
		nameLabel.DrawToBitmap(target, new Rectangle(new Point(controlX - maxWidth - ItemSpacing, visibleEntry.Top + verticalOffset), new Size(maxWidth, nameLabel.Height)));

		if (focused)
			nameLabel.Enabled = false;
		if (control != null)
		{
			control.Width = controlWidth;
			if (focused)
				control.Enabled = true;
			control.DrawToBitmap(target, new Rectangle(new Point(controlX, visibleEntry.Top), new Size(controlWidth, control.Height)));
			// The combo's text is drawn separately over its bitmap. It is the entry at
			// DefaultEntryIndex, shown by UserFriendlyName or, when that is null, by
			// InternalValue, and greyed when the combo is disabled. No list, or an index outside
			// SuggestionList, leaves the box empty.
			if (control is ComboBox)
			{
				var comboData = entry as PropertyEntry.Enumerated;
				if (comboData.SuggestionList != null && comboData.DefaultEntryIndex >= 0 && comboData.DefaultEntryIndex < comboData.SuggestionList.Length)
				{
					var entryText = comboData.SuggestionList[comboData.DefaultEntryIndex].UserFriendlyName == null ? comboData.SuggestionList[comboData.DefaultEntryIndex].InternalValue : comboData.SuggestionList[comboData.DefaultEntryIndex].UserFriendlyName;

					Graphics gc = Graphics.FromImage(target);
					// Offsetting by (control.Height - nameLabel.Height) / 2 centres one label-high
					// line of text vertically inside the combo.
					gc.DrawString(entryText, control.Font, control.Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText, new Rectangle(new Point(controlX + 2, visibleEntry.Top + (control.Height - nameLabel.Height) / 2), control.ClientRectangle.Size));
				}
			}
			if (focused)
				control.Enabled = false;
		}
	}

	protected void OnSelectionChanged(int oldGroup, int oldEntry, int newGroup, int newEntry)
	{
		Invalidate();
	}

	/// <summary>
	/// Looks up the layout blocks for a group index and an entry index. Either side is null when
	/// that item is not laid out, for example because it is filtered out. The entry is also null
	/// whenever focusedEntry is negative.
	/// </summary>
	protected KeyValuePair<LayoutItem, LayoutItem> FindSelection(int focusedGroup, int focusedEntry)
	{
		if (layoutItems == null || layoutItems.Count == 0)
			return new KeyValuePair<LayoutItem, LayoutItem>(null, null);

		LayoutItem group = null;

		for (int i = 0; i < layoutItems.Count; ++i)
		{
			if (layoutItems[i].Index == focusedGroup)
			{
				group = layoutItems[i];
				break;
			}
		}

		LayoutItem entry = null;
		if (focusedEntry >= 0)
		{
			if (group != null)
				if (group.Children != null)
				{
					for (int i = 0; i < group.Children.Count; ++i)
					{
						if (group.Children[i].Index == focusedEntry)
						{
							entry = group.Children[i];
							break;
						}
					}
				}
		}

		return new KeyValuePair<LayoutItem, LayoutItem>(group, entry);
	}

	/// <summary>
	/// Shifts a client point by the scroll offset into content coordinates, the space layoutItems
	/// use.
	/// </summary>
	protected Point ToScrolledPoint(Point e)
	{
		e.X = -DisplayRectangle.X + e.X;
		e.Y = -DisplayRectangle.Y + e.Y;
		return e;
	}

	/// <summary>
	/// Builds dragData from the current selection. A selected header yields new
	/// PropertyGroup(group) with every entry that is visible under the filter added. A selected
	/// entry yields it with just that entry. Without a valid selection dragData becomes null, so no
	/// drag starts. The point is not used; the selection comes from the last HitTest.
	/// </summary>
	protected void PrepareDragData(Point e)
	{
		if (selectedGroup >= 0 && propertyList != null && propertyList.PropertyGroups.Count > selectedGroup)
		{
			var property = propertyList.PropertyGroups[selectedGroup];
			dragData = new PropertyGroup(property);

			if (selectedEntry < 0)
			{
				for (int i = 0; i < property.Properties.Count; ++i)
				{
					if (groupStates[selectedGroup].EntryStates[i])
						dragData.Properties.Add(property.Properties[i]);
				}
			}
			else
			{
				dragData.Properties.Add(property.Properties[selectedEntry]);
			}
		}
		else
		{
			dragData = null;
		}
	}

	/// <summary>
	/// Maps a client point to selectedGroup/selectedEntry. The first laid-out group whose bottom is
	/// at or below the point wins, so a point in the top padding picks the first group. A point
	/// below every group clears both values. Example: an entry at relative Top 28 and 20 high
	/// covers 24..52, and the next entry at 57 and 17 high covers 53..78. Relative Y 10, in the
	/// header, selects only the group.
	/// </summary>
	protected void HitTest(Point e)
	{
		selectedGroup = -1;
		selectedEntry = -1;
		var offset = DisplayRectangle;
		int p = -offset.Y + e.Y;
		foreach (var block in layoutItems)
		{
			if (p <= block.Top + block.Height)
			{
				selectedGroup = block.Index;
				if (block.Children == null)
				{
					break;
				}
				foreach (var item in block.Children)
				{
					if (block.Top + item.Top - HitPadding.Top <= p && p <= block.Top + item.Top + item.Height + HitPadding.Bottom)
					{
						selectedEntry = item.Index;
						break;
					}
				}
				break;
			}
		}
	}

	/// <summary>
	/// A press only arms the drag. The drag starts on the next mouse move, with data built from the
	/// selection that earlier moves hit-tested.
	/// </summary>
	private void DummyPropertyListEditor_MouseDown(object sender, MouseEventArgs e)
	{
		isDragging = true;
		PrepareDragData(e.Location);
	}

	/// <summary>
	/// Leaving the panel disarms dragging and clears the selection, so nothing stays highlighted.
	/// </summary>
	private void DummyPropertyListEditor_MouseLeave(object sender, EventArgs e)
	{
		isDragging = false;
		dragData = null;
		int oldGroup = selectedGroup, oldField = selectedEntry;
		selectedGroup = -1;
		selectedEntry = -1;
		OnSelectionChanged(oldGroup, oldField, selectedGroup, selectedEntry);
	}

	/// <summary>
	/// Releasing the button without moving disarms the drag, so a later plain move does not start
	/// one.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		isDragging = false;
		dragData = null;
	}

	/// <summary>
	/// While the drag is armed, the first move starts a copy drag; DoDragDrop returns when the drag
	/// ends, and the state is then reset. Otherwise the move updates the selection and repaints.
	/// </summary>
	private void DummyPropertyListEditor_MouseMove(object sender, MouseEventArgs e)
	{
		if (isDragging && dragData != null)
		{
			DoDragDrop(dragData, DragDropEffects.Copy);
			isDragging = false;
			dragData = null;
			return;
		}
		int lastFocusedGroup = selectedGroup, lastFocusedEntry = selectedEntry;
		HitTest(e.Location);
		OnSelectionChanged(lastFocusedGroup, lastFocusedEntry, selectedGroup, selectedEntry);
	}

	private void DummyPropertyListEditor_SizeChanged(object sender, EventArgs e)
	{
		Invalidate();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// The Padding of 3 set here is the outer inset used by ComputeLayout and painting; Paint and
	/// mouse events are routed to the handlers above.
	/// </summary>
	private void InitializeComponent()
	{
		this.SuspendLayout();
		this.AutoScroll = true;
		this.Name = "DummyPropertyListEditor";
		this.Padding = new Padding(3);
		this.SizeChanged += new EventHandler(this.DummyPropertyListEditor_SizeChanged);
		this.Paint += new PaintEventHandler(this.DrawForm);
		this.MouseDown += new MouseEventHandler(this.DummyPropertyListEditor_MouseDown);
		this.MouseLeave += new EventHandler(this.DummyPropertyListEditor_MouseLeave);
		this.MouseMove += new MouseEventHandler(this.DummyPropertyListEditor_MouseMove);
		this.ResumeLayout(false);
	}
}
