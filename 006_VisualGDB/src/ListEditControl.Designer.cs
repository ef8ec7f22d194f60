using System;
using System.Windows.Forms;

public class ListEditControl : DpiAwareUserControl {
    private System.ComponentModel.IContainer components;
    protected System.Windows.Forms.Button AddButton;
    protected System.Windows.Forms.Button DeleteButton;
    protected System.Windows.Forms.Button UpButton;
    protected System.Windows.Forms.Button DownButton;
    protected FlickerFreeListView ItemsView;
    protected System.Windows.Forms.Button EditButton;
    protected System.Windows.Forms.ColumnHeader ItemHeader;
    protected System.Windows.Forms.ToolTip HintToolTip;

    [global::System.ComponentModel.DesignerSerializationVisibility(global::System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    [global::System.ComponentModel.Browsable(false)]
    public virtual string[] Items {
        get {
            string[] items = new string[ItemsView.Items.Count];
            for (int i = 0; i < items.Length; i++) {
                items[i] = ItemsView.Items[i].Text;
            }
            return items;
        }
        set {
            ItemsView.Items.Clear();
            if (value == null) {
                UpdateColumnWidths();
                return;
            }
            foreach (string s in value) {
                ItemsView.Items.Add(s);
            }
            UpdateColumnWidths();
        }
    }

    public bool MoveButtonsVisible {
        get {
            return MoveButtonsShown;
        }
        set {
            if (MoveButtonsShown == value)
                return;
            MoveButtonsShown = value;

            if (MoveButtonsShown) {
                DownButton.Visible = UpButton.Visible = true;
                int rightMargin = DownButton.Right - UpButton.Left + DownButton.Left - UpButton.Right;
                AddButton.Left -= rightMargin;
                EditButton.Left -= rightMargin;
                DeleteButton.Left -= rightMargin;
            }
            else {
                DownButton.Visible = UpButton.Visible = false;
                int rightMargin = DownButton.Right - DeleteButton.Right;
                AddButton.Left += rightMargin;
                EditButton.Left += rightMargin;
                DeleteButton.Left += rightMargin;
            }
        }
    }

    public bool GridLines {
        get {
            return ItemsView.GridLines;
        }
        set {
            ItemsView.GridLines = value;
        }
    }

    protected void UpdateColumnWidths() {
        ItemsView.AutoResizeColumns(System.Windows.Forms.ColumnHeaderAutoResizeStyle.HeaderSize);
        ItemsView.AutoResizeColumns(System.Windows.Forms.ColumnHeaderAutoResizeStyle.ColumnContent);
        int totalWidth = 0;
        foreach (ColumnHeader clmn in ItemsView.Columns) {
            totalWidth += clmn.Width;
        }


        if (ItemsView.Width > totalWidth + 20) {
            FindLastDisplayedColumn(ItemsView.Columns).Width += (ItemsView.Width - totalWidth - 20);
        }
    }

    protected static System.Windows.Forms.ColumnHeader FindLastDisplayedColumn(System.Windows.Forms.ListView.ColumnHeaderCollection cols) {
        if (cols == null || cols.Count < 1) {
            return null;
        }

        System.Windows.Forms.ColumnHeader lastDisplayed = cols[cols.Count-1];

        if (lastDisplayed.DisplayIndex == lastDisplayed.Index) {
            return lastDisplayed;
        }

        foreach (ColumnHeader c in cols) {
            if (c.DisplayIndex > lastDisplayed.DisplayIndex) {
                lastDisplayed = c;
                if (lastDisplayed.DisplayIndex >= cols.Count-1) {
                    break;
                }
            }
        }

        return lastDisplayed;
    }


    protected bool MoveButtonsShown = true;

    protected event System.EventHandler Changed;



    public ListEditControl() {
        InitializeComponent();
    }

    void bDelete_Click(object sender, System.EventArgs e) {
        if (ItemsView.SelectedItems.Count < 1) {
            return;
        }

        foreach (ListViewItem i in ItemsView.SelectedItems) {
            ItemsView.Items.Remove(i);
        }

        UpdateColumnWidths();
        if (Changed != null) {
            Changed.Invoke(this, e);
        }
    }

    void lvItems_SelectedIndexChanged(object sender, System.EventArgs e) {
        DeleteButton.Enabled = ItemsView.SelectedItems.Count > 0;
        UpButton.Enabled = DownButton.Enabled = ItemsView.Items.Count > 1 && ItemsView.SelectedItems.Count == 1;
        EditButton.Enabled = ItemsView.SelectedItems.Count == 1;
    }

    void bUp_Click(object sender, System.EventArgs e) {
        if (ItemsView.SelectedItems.Count != 1) {
            return;
        }

        if (ItemsView.SelectedIndices[0] <= 0) {
            return;
        }

        int oldIndex = ItemsView.SelectedIndices[0];
        int newIndex = oldIndex - 1;

        ListViewItem itm = ItemsView.SelectedItems[0];
        ItemsView.Items.RemoveAt(oldIndex);
        ItemsView.Items.Insert(newIndex, itm);

        ItemsView.Items[newIndex].Selected = true;

        if (Changed != null) {
            Changed.Invoke(this, e);
        }
    }

    void bDown_Click(object sender, System.EventArgs e) {
        if (ItemsView.SelectedItems.Count != 1) {
            return;
        }

        if (ItemsView.SelectedIndices[0] >= ItemsView.Items.Count-1) {
            return;
        }

        int oldIndex = ItemsView.SelectedIndices[0];
        int newIndex = oldIndex + 1;

        ListViewItem itm = ItemsView.SelectedItems[0];
        ItemsView.Items.RemoveAt(oldIndex);
        ItemsView.Items.Insert(newIndex, itm);

        ItemsView.Items[newIndex].Selected = true;

        if (Changed != null) {
            Changed.Invoke(this, e);
        }
    }

    /// <summary>
    /// Brings the buttons and column widths up to date after the derived editors changed the list
    /// themselves, and tells the listeners of Changed.
    /// </summary>
    protected void HandleSelectedItemChanged() {
        lvItems_SelectedIndexChanged(this, System.EventArgs.Empty);
        UpdateColumnWidths();
        if (Changed != null) {
            Changed.Invoke(this, System.EventArgs.Empty);
        }
    }

    void lvItems_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
        if (e.KeyCode == System.Windows.Forms.Keys.Delete) {
            bDelete_Click(sender, e);
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ListEditControl));
        AddButton = new System.Windows.Forms.Button();
        DeleteButton = new System.Windows.Forms.Button();
        UpButton = new System.Windows.Forms.Button();
        DownButton = new System.Windows.Forms.Button();
        ItemsView = new FlickerFreeListView();
        ItemHeader = new System.Windows.Forms.ColumnHeader();
        EditButton = new System.Windows.Forms.Button();
        HintToolTip = new System.Windows.Forms.ToolTip(components);
        SuspendLayout();

        AddButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        AddButton.Image = (System.Drawing.Image)resources.GetObject("bAdd.Image");
        AddButton.Location = new System.Drawing.Point(365, 0);
        AddButton.Name = "bAdd";
        AddButton.Size = new System.Drawing.Size(24, 24);
        AddButton.TabIndex = 2;
        HintToolTip.SetToolTip(AddButton, "Add");
        AddButton.UseVisualStyleBackColor = true;

        DeleteButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        DeleteButton.Enabled = false;
        DeleteButton.Image = (System.Drawing.Image)resources.GetObject("bDelete.Image");
        DeleteButton.Location = new System.Drawing.Point(395, 0);
        DeleteButton.Name = "bDelete";
        DeleteButton.Size = new System.Drawing.Size(24, 24);
        DeleteButton.TabIndex = 3;
        HintToolTip.SetToolTip(DeleteButton, "Delete");
        DeleteButton.UseVisualStyleBackColor = true;
        DeleteButton.Click += new System.EventHandler(bDelete_Click);

        UpButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        UpButton.Enabled = false;
        UpButton.Image = (System.Drawing.Image)resources.GetObject("bUp.Image");
        UpButton.Location = new System.Drawing.Point(425, 0);
        UpButton.Name = "bUp";
        UpButton.Size = new System.Drawing.Size(24, 24);
        UpButton.TabIndex = 4;
        HintToolTip.SetToolTip(UpButton, "Up");
        UpButton.UseVisualStyleBackColor = true;
        UpButton.Click += new System.EventHandler(bUp_Click);

        DownButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        DownButton.Enabled = false;
        DownButton.Image = (System.Drawing.Image)resources.GetObject("bDown.Image");
        DownButton.Location = new System.Drawing.Point(455, 0);
        DownButton.Name = "bDown";
        DownButton.Size = new System.Drawing.Size(24, 24);
        DownButton.TabIndex = 5;
        HintToolTip.SetToolTip(DownButton, "Down");
        DownButton.UseVisualStyleBackColor = true;
        DownButton.Click += new System.EventHandler(bDown_Click);

        ItemsView.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        ItemsView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { ItemHeader });
        ItemsView.FullRowSelect = true;
        ItemsView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
        ItemsView.HideSelection = false;
        ItemsView.LabelEdit = true;
        ItemsView.Location = new System.Drawing.Point(0, 30);
        ItemsView.Name = "lvItems";
        ItemsView.Size = new System.Drawing.Size(479, 70);
        ItemsView.TabIndex = 6;
        ItemsView.UseCompatibleStateImageBehavior = false;
        ItemsView.View = System.Windows.Forms.View.Details;
        ItemsView.SelectedIndexChanged += new System.EventHandler(lvItems_SelectedIndexChanged);
        ItemsView.KeyDown += new System.Windows.Forms.KeyEventHandler(lvItems_KeyDown);

        ItemHeader.Text = "Item";
        ItemHeader.Width = 25;

        EditButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        EditButton.Enabled = false;
        EditButton.Image = (System.Drawing.Image)resources.GetObject("bEdit.Image");
        EditButton.Location = new System.Drawing.Point(335, 0);
        EditButton.Name = "bEdit";
        EditButton.Size = new System.Drawing.Size(24, 24);
        EditButton.TabIndex = 1;
        HintToolTip.SetToolTip(EditButton, "Edit");
        EditButton.UseVisualStyleBackColor = true;

        Controls.Add(EditButton);
        Controls.Add(ItemsView);
        Controls.Add(DownButton);
        Controls.Add(UpButton);
        Controls.Add(DeleteButton);
        Controls.Add(AddButton);
        MinimumSize = new System.Drawing.Size(200, 54);
        Name = "ListEditControl";
        Size = new System.Drawing.Size(479, 100);
        ResumeLayout(false);
    }
}
