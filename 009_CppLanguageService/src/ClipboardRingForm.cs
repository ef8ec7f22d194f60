/// <summary>
/// Dialog that shows clipboard history entries, lets the user narrow them by typing a filter, and
/// returns the entry the user picks. The constructor keeps its own reversed copy of the entries in
/// allEntries. Each filter change rebuilds filteredResults from that copy, and the virtual-mode
/// list view then draws its rows from filteredResults on demand. selectedEntry is set only when the
/// user confirms with OK or a double-click, and callers read it through SelectedItem.
/// </summary>
internal class ClipboardRingForm : DialogBase
{
    private ClipboardHistory.ClipboardEntry selectedEntry;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label1;

    private System.Windows.Forms.Label filterLabel;

    private System.Windows.Forms.TextBox txtFilter;

    private System.Windows.Forms.ListView listView;

    private System.Windows.Forms.ColumnHeader textColumn;

    private System.Windows.Forms.ColumnHeader lastUsedColumn;
    private System.Collections.Generic.List<ClipboardHistory.ClipboardEntry> allEntries = new System.Collections.Generic.List<ClipboardHistory.ClipboardEntry>();

    private System.Collections.Generic.List<ClipboardHistory.ClipboardEntry.ClipboardSearchResult> filteredResults = new System.Collections.Generic.List<ClipboardHistory.ClipboardEntry.ClipboardSearchResult>();
    public ClipboardRingForm(System.Collections.Generic.List<ClipboardHistory.ClipboardEntry> entries)
    {
        this.InitializeComponent();
        // Walks the list backwards, so the caller's last entry becomes the first row.
        for (int index = entries.Count - 1; index >= 0; index--)
        {
            allEntries.Add(entries[index]);
        }
        // Fills the list before the form is shown, using whatever Search returns when there is no
        // filter text.
        ApplyFilter(null);
    }
    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        txtFilter.Focus();
    }
    private void ApplyFilter(string filter)
    {
        filteredResults.Clear();
        foreach (ClipboardHistory.ClipboardEntry entry in allEntries)
        {
            ClipboardHistory.ClipboardEntry.ClipboardSearchResult result = entry.Search(filter);
            if (result != null)
            {
                filteredResults.Add(result);
            }
        }
        // Dropping to zero first makes the list view fetch its rows again, even when the new count
        // equals the old one.
        listView.VirtualListSize = 0;
        listView.VirtualListSize = filteredResults.Count;
        // A lone match is preselected, so pressing OK returns it without a click.
        if (filteredResults.Count == 1)
        {
            listView.SelectedIndices.Add(0);
        }
    }
    private void OnRetrieveVirtualItem(object sender, System.Windows.Forms.RetrieveVirtualItemEventArgs e)
    {
        // Ignores row requests outside the current results, since the list can ask for rows the
        // last filter removed.
        if (e.ItemIndex < 0 || e.ItemIndex >= filteredResults.Count)
        {
            return;
        }
        System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem(filteredResults[e.ItemIndex].Preview);
        item.SubItems.Add(filteredResults[e.ItemIndex].Entry.TimeAgo);
        e.Item = item;
    }
    private void UpdateSelection()
    {
        // Cleared first, so confirming with nothing selected leaves SelectedItem null.
        selectedEntry = null;
        if (listView.SelectedIndices.Count > 0 && listView.SelectedIndices[0] < filteredResults.Count)
        {
            selectedEntry = filteredResults[listView.SelectedIndices[0]].Entry;
        }
    }
    private void OnListDoubleClick(object sender, System.EventArgs e)
    {
        UpdateSelection();
        // Setting DialogResult closes the dialog without going through OnOkClick, so the selection
        // is read here instead.
        base.DialogResult = System.Windows.Forms.DialogResult.OK;
    }
    private void OnFilterTextChanged(object sender, System.EventArgs e)
    {
        ApplyFilter(txtFilter.Text);
    }
    protected override void OnOkClick(object sender, System.EventArgs e)
    {
        UpdateSelection();
        base.OnOkClick(sender, e);
    }
    public ClipboardHistory.ClipboardEntry SelectedItem => selectedEntry;
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// The list view runs in virtual mode, so it holds no items of its own and asks
    /// OnRetrieveVirtualItem for each visible row.
    /// </summary>
    private void InitializeComponent()
    {
        label1 = new System.Windows.Forms.Label();
        filterLabel = new System.Windows.Forms.Label();
        txtFilter = new System.Windows.Forms.TextBox();
        listView = new System.Windows.Forms.ListView();
        textColumn = new System.Windows.Forms.ColumnHeader();
        lastUsedColumn = new System.Windows.Forms.ColumnHeader();
        base.SuspendLayout();

        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(12, 9);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(194, 13);
        label1.TabIndex = 101;
        label1.Text = "Select a previously copied text to insert:";

        filterLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        filterLabel.AutoSize = true;
        filterLabel.Location = new System.Drawing.Point(351, 9);
        filterLabel.Name = "label2";
        filterLabel.Size = new System.Drawing.Size(32, 13);
        filterLabel.TabIndex = 101;
        filterLabel.Text = "Filter:";

        txtFilter.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        txtFilter.Location = new System.Drawing.Point(389, 6);
        txtFilter.Name = "txtFilter";
        txtFilter.Size = new System.Drawing.Size(132, 20);
        txtFilter.TabIndex = 102;
        txtFilter.TextChanged += new System.EventHandler(OnFilterTextChanged);

        listView.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[]{textColumn, lastUsedColumn});
        listView.FullRowSelect = true;
        listView.GridLines = true;
        listView.HideSelection = false;
        listView.Location = new System.Drawing.Point(15, 42);
        listView.Name = "listView1";
        listView.Size = new System.Drawing.Size(504, 188);
        listView.TabIndex = 103;
        listView.UseCompatibleStateImageBehavior = false;
        listView.View = System.Windows.Forms.View.Details;
        listView.VirtualMode = true;
        listView.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(OnRetrieveVirtualItem);
        listView.DoubleClick += new System.EventHandler(OnListDoubleClick);

        textColumn.Text = "Text";
        textColumn.Width = 400;
        lastUsedColumn.Text = "Last used";
        lastUsedColumn.Width = 100;

        base.ClientSize = new System.Drawing.Size(531, 273);
        base.Controls.Add(listView);
        base.Controls.Add(txtFilter);
        base.Controls.Add(filterLabel);
        base.Controls.Add(label1);
        this.MinimumSize = new System.Drawing.Size(547, 311);
        base.Name = "ClipboardRingForm";
        this.Text = "Clipboard history";
        base.Controls.SetChildIndex(label1, 0);
        base.Controls.SetChildIndex(filterLabel, 0);
        base.Controls.SetChildIndex(txtFilter, 0);
        base.Controls.SetChildIndex(listView, 0);
        base.ResumeLayout(false);
        base.PerformLayout();
    }
}
