using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Design;

/// <summary>
/// Embeddable settings control that lists its pages, hosts the selected one
/// and lets the user search the pages for text.
/// </summary>
[DefaultProperty("SettingsPages"), DefaultEvent("SelectedIndexChanged")]
[Designer(typeof(SettingsControl.SettingsControlDesigner))]
public class SettingsControl : DpiAwareUserControl
{
    /// <summary>
    /// Created in the constructor after the child controls exist, so it is null only while
    /// _InitializeComponent runs; PageImages and RefreshPageList check for that case.
    /// </summary>
    protected SettingsControl.PageCollection     pageCollection                   = null;
    private System.Windows.Forms.Panel pnlPageHost;
    private PageSearchBox searchBox1;
    private PageListView settingsPageList1;

	// designer support
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Collection of PageHeaderPanel objects that the SettingsControl contains.
    /// </summary>
    /// <remarks>
    /// At design-time, you may add and remove pages by popping up 
    /// the collection editor ("..." button in the PropertyGrid).
    /// </remarks>
    [Category("Behavior")]
    [Description("The SettingsPages in the SettingsControl.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [Editor(typeof(System.ComponentModel.Design.CollectionEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public SettingsControl.PageCollection    Pages
    {
        get
        {
            return pageCollection;
        }
    }

    /// <summary>
    /// Images to be used in the tree or list box.
    /// </summary>
    [DefaultValue(""), Category("Behavior"), Description("Gets or sets the images to display on the control's pages.")]
    public System.Windows.Forms.ImageList PageImages
    {
        // The page list owns the image list; this control keeps no copy of its own.
        get { return this.settingsPageList1.ImageList; }
        set 
        { 
            this.settingsPageList1.ImageList = value;
            // The setter can run before the collection exists, so it only updates the list in that
            // case.
            if (this.pageCollection != null)
            {
                foreach (PageHeaderPanel p in pageCollection)
                {
                    // Pages share the list's image list so header icons and list icons use the
                    // same indices.
                    p.HeaderImageList = value;
                }
            }
        }
    }

    /// <summary>
    /// Index of selected page.
    /// </summary>
    [Browsable(false)]
    public int SelectedIndex
    {
        // This is a position in the shown list, not in Pages; selectedIndices maps one to the
        // other.
        get { return this.settingsPageList1.SelectedIndex; }
        set { this.settingsPageList1.SelectedIndex = value; }
    }

    /// <summary>
    /// Gets or sets the selected page of the settings control.
    /// </summary>
    [Browsable(false)]
    public PageHeaderPanel SelectedPage
    {
        get
        {
            // if we do not have any pages, return null
            if (this.settingsPageList1.SelectedIndex == -1 ||
                this.settingsPageList1.SelectedIndex >= selectedIndices.Count) return null;

            // else return a reference to the actual page
            return this.pageCollection[selectedIndices[this.settingsPageList1.SelectedIndex]];
        }
        // IndexOfPage returns a position in Pages, which selectedIndices maps to a position in the
        // shown list. A page not in the collection or not shown gives -1.
        set { this.SelectedIndex = this.selectedIndices.IndexOf(this.pageCollection.IndexOfPage(value)); }
    }

    /// <summary>
    /// Fires when the page list reports a page change.
    /// </summary>
    [Category("Behavior"), Description("Occurs when the value of the SelectedIndex property changes.")]
    public event PageListView.SelectedPageChangedHandler SelectedPageChanged;

    /// <summary>
    /// Fires when the SelectedIndex property value changes.
    /// </summary>
    [Category("Behavior"), Description("Occurs when the value of the SelectedIndex property changes.")]
    public event System.EventHandler SelectedIndexChanged;

    /// <summary>
    /// Fires the SelectedIndexChanged event handler.
    /// </summary>
    protected void            OnSelectedIndexChanged() 
    {
        // Copying to a local is not done, so a handler removed on another thread between the check
        // and the call is not guarded against; the control is expected to stay on the UI thread.
        if (this.SelectedIndexChanged != null)
        {
            SelectedIndexChanged(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// Fires when a settings page is about to change.
    /// </summary>
    [Category("Behavior"), Description("Occurs before a page is deselected, enabling a handler to cancel the page change.")]
    public event EventCallback2 PageDeselecting;

    /// <summary>
    /// Fires the PageDeselecting event handler.
    /// </summary>
    protected void            OnPageDeselecting(PageChangingEventArgs e) 
    {
        if (this.PageDeselecting != null)
        {
            PageDeselecting(this, e);
        }
    }

    /// <summary>
    /// Fires when the pages are needed.
    /// </summary>
    [Category("Behavior"), Description("Occurs when all pages are needed.")]
    public event System.EventHandler PagesNeeded;

    /// <summary>
    /// Fires the PagesNeeded event handler.
    /// </summary>
    protected void            OnPagesNeeded(System.EventArgs e) 
    {
        if (this.PagesNeeded != null)
        {
            PagesNeeded(this, e);
        }
    }



    /// <summary>
    /// Maps the settings pages to be shown by index from the control's total collection of pages.
    /// </summary>
    /// <remarks>The SelectedIndex property refers to the index into this list
    /// of "mapped" pages.
    /// </remarks>
    protected System.Collections.Generic.List<int>    selectedIndices = new System.Collections.Generic.List<int>();
    /// <summary>
    /// Holds one count per page in Pages order, filled only when the search text is non-empty;
    /// empty when there is no search.
    /// </summary>
    protected System.Collections.Generic.List<int>    pageMatchCounts = new System.Collections.Generic.List<int>();
    /// <summary>
    /// Stock pens are shared and must not be disposed, so Dispose leaves this alone.
    /// </summary>
    protected System.Drawing.Pen highlightPen = System.Drawing.Pens.Blue;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsControl"/> class.
    /// </summary>
    public                SettingsControl()
        : base()
	{
        // Child controls must exist before the collection, because inserting a page touches the
        // page list at once.
        _InitializeComponent();

        this.pageCollection = new SettingsControl.PageCollection(this);
    }

    /// <summary>
    /// Shows or hides the specified settings page.
    /// </summary>
    /// <param name="page">The settings page to show or hide.</param>
    /// <param name="visible">If true, the page is shown, otherwise it is hidden.</param>
    public void               SetPageSelected(PageHeaderPanel page, System.Boolean visible)
    {
        // Both branches rebuild the list only when the shown set actually changes.
        if (visible) SelectPage(page);
        else DeselectPage(page);

        // Selection always returns to the first shown item, whichever page was shown or hidden.
        this.SelectedIndex = 0;
    }

    /// <summary>
    /// Hides the specified settings page.
    /// </summary>
    /// <param name="p">The settings page to hide.</param>
    protected void            DeselectPage(PageHeaderPanel p)
    {
        // Pages not in the collection are ignored.
        int i = this.pageCollection.IndexOfPage(p);
        if (i < 0) return;
        if (selectedIndices.Contains(i))
        {
            selectedIndices.Remove(i);
            // Kept sorted so the shown list follows the order of Pages.
            selectedIndices.Sort();
            RefreshPageList();
        }
    }

    /// <summary>
    /// Shows the specified settings page.
    /// </summary>
    /// <param name="p">The settings page to show.</param>
    protected void            SelectPage(PageHeaderPanel p)
    {
        int i = this.pageCollection.IndexOfPage(p);
        if (i < 0) return;
        if (!selectedIndices.Contains(i))
        {
            selectedIndices.Add(i);
            // Sorting keeps the shown order equal to collection order, for example shown {0, 3}
            // plus 1 becomes {0, 1, 3}.
            selectedIndices.Sort();
            RefreshPageList();
        }
    }

    /// <summary>
    /// Initializes and binds the proper event handlers for the new page.
    /// </summary>
    /// <param name="control"></param>
    protected void            WirePage(PageHeaderPanel control)
    {
        // set the image list
        control.HeaderImageList = PageImages;
        
        // subscribe to the required events
        control.HeaderTextChanged += new System.EventHandler(this.HandlePageChanged);
        control.ImageIndexChanged += new System.EventHandler(this.HandlePageChanged);
    }

    /// <summary>
    /// Called when the header text or image of a page changes.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    protected void            HandlePageChanged(System.Object sender, System.EventArgs args)
    {
        // update the list
        RefreshPageList();
    }

    /// <summary>
    /// Rebuilds the page list from the pages that are currently shown.
    /// </summary>
    protected void            RefreshPageList()
    {
        // The list is cleared first so an empty or missing set leaves it empty rather than stale.
        this.settingsPageList1.ClearItems();
        
        // make sure we have pages
        if (pageCollection == null || pageCollection.Count == 0 || 
            selectedIndices == null || selectedIndices.Count == 0) return;

        foreach (int i in selectedIndices)
        {
            // Stale indices left after removals are skipped rather than thrown on.
            if (i < 0 || i >= pageCollection.Count) continue;
            this.settingsPageList1.AddListItem(pageCollection[i].Text, pageCollection[i].ImageIndex);
        }
    }

    /// <summary>
    /// Called when a page is inserted into the underlying PageCollection.
    /// </summary>
    /// <param name="index">The index where the page was inserted.</param>
    /// <param name="title">The title of the page.</param>
    /// <param name="imageListIndex">The index of the image in the PageImages list used for the list item.</param>
    protected void InsertPage(int index, string title, int imageListIndex)
    {
        // make sure we have a valid index
        if (index < 0) return;

        // add it to the list control
        for (int k = 0; k < this.selectedIndices.Count; k++)
            if (this.selectedIndices[k] >= index) this.selectedIndices[k]++;
        if (!this.selectedIndices.Contains(index)) 
        {
            // A new page is shown by default; duplicates are not added.
            this.selectedIndices.Add(index);
            this.selectedIndices.Sort();
        }

        // update the list control
        int listPos = this.selectedIndices.IndexOf(index);
        if (listPos >= this.settingsPageList1.Count)
            this.settingsPageList1.AddListItem(title, imageListIndex);
        else 
            this.settingsPageList1.InsertListItem(listPos, title, imageListIndex);

        // update some references
        pageCollection[index].HeaderImageList = PageImages;
    }

    /// <summary>
    /// Called when a page is removed from the underlying PageCollection.
    /// </summary>
    /// <param name="index"></param>
    protected void RemovePageAt(int index)
    {
        // make sure we have a valid index
        if (index < 0) return;

        // remove it from the index mapping
        int listPos = this.selectedIndices.IndexOf(index);
        if (listPos >= 0)
            this.selectedIndices.RemoveAt(listPos);
        for (int k = 0; k < this.selectedIndices.Count; k++)
            if (this.selectedIndices[k] > index) this.selectedIndices[k]--;

        // update some references
        if (listPos >= 0 && listPos < this.settingsPageList1.Count)
            this.settingsPageList1.RemoveListItem(listPos);
    }

    /// <summary>
    /// Called after the collection is cleared, so both the list and the mapping go empty together.
    /// </summary>
    protected void            ClearPages()
    {
        this.settingsPageList1.ClearItems();
        this.selectedIndices.Clear();
    }

    /// <summary>
    /// Runs on each search request. Old highlights are removed first, because Paint handlers added
    /// by an earlier search would otherwise stack and stay after the text changes.
    /// </summary>
    private void        _OnRequestPages(object sender, System.EventArgs e)
    {
        // Handlers may create or fill pages here, so this comes before the walk over Pages.
        this.OnPagesNeeded(e);

        // remove the previous highlighting
        foreach ( PageHeaderPanel p in this.pageCollection ) 
        { 
             this.UnhookPaintHandlers(p.Controls); 
        }

        // clear the match counts
        pageMatchCounts.Clear();
        string editBoxText = searchBox1.SearchText;

        // if we do not have text, redraw the list and settings pages
        if (string.IsNullOrEmpty(editBoxText)) 
        { 
            // Invalidating with children forces the host and list to repaint, so removed
            // highlights and counts vanish.
            this.pnlPageHost.Invalidate(true);
            this.settingsPageList1.Invalidate(true);
            return; 
        }

        // if we have text, search through all pages
        foreach (PageHeaderPanel p in this.pageCollection)
        {
            // Counts are per page, so it restarts at zero each time; a page with no hits adds 0,
            // keeping the list aligned with Pages.
            int resultsCount = 0;
            CountMatches(editBoxText, p.Controls, ref resultsCount);
            pageMatchCounts.Add(resultsCount);
        }

        // invalidate the list and settings pages
        this.pnlPageHost.Invalidate(true);
        this.settingsPageList1.Invalidate(true);
        return;
    }

    /// <summary>
    /// Removing a handler that was never added does nothing, so this is safe to run on every
    /// control.
    /// </summary>
    protected void UnhookPaintHandlers(System.Windows.Forms.Control.ControlCollection ctrlcol)
    {
        // remove all possible
        foreach (Control c in ctrlcol)
        {
            // remove the handler if it's there
            c.Paint -= new PaintEventHandler(PaintHighlight);

            // if it has sub-controls, make recursive call
            if (c.Controls != null && c.Controls.Count > 0)
            {
                UnhookPaintHandlers(c.Controls);
            }
        }
    }

    /// <summary>
    /// Matching ignores case through invariant lowering; "Font" matches a search for "FONT". Only
    /// labels, check boxes, radio buttons and buttons count and get the outline, but the walk still
    /// enters any control with children.
    /// </summary>
    protected void CountMatches(string editBoxText, System.Windows.Forms.Control.ControlCollection ctrlcol, ref int resultsCount)
    {
        foreach (Control c in ctrlcol)
        {
            // do not draw the box on controls in the searchbox
            if (c is PageSearchBox) continue;

            if (!string.IsNullOrEmpty(c.Text) && c.Text.ToLowerInvariant().Contains(editBoxText.ToLowerInvariant()))
            {
                if (c is Label || c is CheckBox || c is RadioButton || c is Button)
                {
                    // Each match adds one Paint handler; UnhookPaintHandlers must run before the
                    // next search or the outline draws again and again.
                    c.Paint += new PaintEventHandler(PaintHighlight);
                    resultsCount++;
                }
            }
            
            // if it has sub-controls, make recursive call
            if (c.Controls != null && c.Controls.Count > 0)
            {
                CountMatches(editBoxText, c.Controls, ref resultsCount);
            }
        }
    }

    protected void PaintHighlight(object sender, System.Windows.Forms.PaintEventArgs e)
    {
        Control c = sender as Control;
        if (c == null) return;

        // Width and height are cut by one because DrawRectangle draws one pixel past them; a 100
        // by 20 client area draws an outline from 0,0 to 99,19.
        System.Drawing.Rectangle r = c.ClientRectangle;
        r.Height -= 1;
        r.Width -= 1;
        e.Graphics.DrawRectangle(highlightPen, r);
    }

    /// <summary>
    /// Forwards the list's cancellable change, so a handler setting cancel stops the change inside
    /// the list.
    /// </summary>
    private void OnPageChange(object sender, int index, int imageIndex, ref bool cancel)
    {
        if (SelectedPageChanged != null)
        {
            SelectedPageChanged(this, index, imageIndex, ref cancel);
        }
    }

    private PageHeaderPanel                  _selectedPage = null;
    /// <summary>
    /// Shows the page that belongs to the item selected in the page list.
    /// </summary>
    private void          _SelectedPageChanged(object sender, System.EventArgs e)
    {
        // make sure we have a valid index
        if (this.settingsPageList1.SelectedIndex < 0 || this.settingsPageList1.SelectedIndex >= this.pageCollection.Count)
            return;

        // show the selected page
        this._SelectedPage = this.SelectedPage;

        // fire event
        this.OnSelectedIndexChanged();
    }

    /// <summary>
    /// Only one page is kept parented and visible at a time; the old page is hidden but stays in
    /// the host panel.
    /// </summary>
    private PageHeaderPanel                  _SelectedPage
    {
        get { return _selectedPage; }
        set
        {
            // hide the previously selected page if possible
            if (this._selectedPage != null) _selectedPage.Visible = false;

            // set the new selected page
            _selectedPage = value;

            // if we are not null, make the selected page visible
            if (value != null)
            {
                // Setting Dock and Parent each time lets a page that was moved out be hosted
                // again.
                value.Dock = System.Windows.Forms.DockStyle.Fill;
                value.Parent = this.pnlPageHost;
                value.Visible = true;
            }
        }
    }

    #region "Display Helpers"
    /// <summary>
    /// Supplies the search match count shown for an item of the page list.
    /// </summary>
    /// <param name="index">Index of the item being drawn.</param>
    private void settingsPageList1_PaintItem(int index, ref string text)
    {
        // Counts exist only after a non-empty search; without them the text stays as it is.
        if ( pageMatchCounts == null || 
            index >= pageMatchCounts.Count ) return;
        // The list index is mapped through selectedIndices because the counts follow Pages order;
        // a zero count leaves the text unchanged.
        if (this.pageMatchCounts[this.selectedIndices[index]] != 0) text = string.Format(" ({0})", this.pageMatchCounts[this.selectedIndices[index]].ToString());
    }

    #endregion

    private void settingsPageList1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
    }

    #region "Designer Code"
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // components is never assigned here, so this only matters if a container is added.
      if( disposing && components != null )
        components.Dispose();

      base.Dispose( disposing );
    }


    private void _InitializeComponent()
    {
        this.pnlPageHost = new System.Windows.Forms.Panel();
        this.settingsPageList1 = new PageListView();
        this.searchBox1 = new PageSearchBox();
        this.SuspendLayout();
        // 
        // pnlPageHost
        // 
        this.pnlPageHost.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.pnlPageHost.AutoScroll = true;
        this.pnlPageHost.BackColor = System.Drawing.SystemColors.Control;
        this.pnlPageHost.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.pnlPageHost.Location = new System.Drawing.Point(206, 3);
        this.pnlPageHost.Name = "pnlPageHost";
        this.pnlPageHost.Size = new System.Drawing.Size(414, 320);
        this.pnlPageHost.TabIndex = 1;
        // 
        // settingsPageList1
        // 
        this.settingsPageList1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left)));
        this.settingsPageList1.AutoScroll = true;
        this.settingsPageList1.AutoScrollMinSize = new System.Drawing.Size(186, 0);
        this.settingsPageList1.BackColor = System.Drawing.SystemColors.Control;
        this.settingsPageList1.ImageList = null;
        this.settingsPageList1.Location = new System.Drawing.Point(3, 33);
        this.settingsPageList1.Name = "settingsPageList1";
        this.settingsPageList1.SelectedIndex = 0;
        this.settingsPageList1.Size = new System.Drawing.Size(203, 287);
        this.settingsPageList1.TabIndex = 0;
        this.settingsPageList1.SelectedPageChanged += new PageListView.SelectedPageChangedHandler(this.OnPageChange);
        this.settingsPageList1.SelectedIndexChanged += new System.EventHandler(this._SelectedPageChanged);
        this.settingsPageList1.PaintItem += new PageListView.PageLabelProvider(this.settingsPageList1_PaintItem);
        // 
        // searchBox1
        // 
        this.searchBox1.Location = new System.Drawing.Point(3, 3);
        this.searchBox1.Name = "searchBox1";
        this.searchBox1.SearchText = "";
        this.searchBox1.Size = new System.Drawing.Size(197, 24);
        this.searchBox1.TabIndex = 2;
        this.searchBox1.SearchControlsRequested += new System.EventHandler(this._OnRequestPages);
        // 
        // SettingsControl
        // 
        this.BackColor = System.Drawing.SystemColors.Control;
        this.Controls.Add(this.settingsPageList1);
        this.Controls.Add(this.searchBox1);
        this.Controls.Add(this.pnlPageHost);
        this.Name = "SettingsControl";
        this.Size = new System.Drawing.Size(620, 323);
        this.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.settingsPageList1_MouseDoubleClick);
        this.ResumeLayout(false);
    }



    /// <summary>
    /// Collection of PageHeaderPanel instances.
    /// </summary>
    /// <remarks>
    /// Notifies the owning SettingsControl when pages are inserted, removed or cleared.
    /// </remarks>
    public class      PageCollection : CollectionBase
    {
        /// <summary>
        /// Initializes an instance of PageCollection.
        /// </summary>
        /// <param name="settingsControl">The SettingsControl that contains this collection.</param>
        public                PageCollection(SettingsControl settingsControl) : base() { owner = settingsControl; }

        /// <summary>
        /// Adds a page to the settings collection.
        /// </summary>
        /// <param name="settingsPage">The page that is being added to the collection.</param>
        /// <returns>The page that is being added to the collection.</returns>
        public PageHeaderPanel AddPage(PageHeaderPanel settingsPage)
        {
            // Adding goes through List so OnInsert and OnInsertComplete run and the owner is told;
            // InnerList would skip that.
            List.Add(settingsPage);
            return settingsPage;
        }

        public PageHeaderPanel InsertPageAt(int index, PageHeaderPanel settingsPage)
        {
            List.Insert(index, settingsPage);
            return settingsPage;
        }

        /// <summary>
        /// Adds an array of pages to the settings collection.
        /// </summary>
        /// <param name="settingsPageArray">The pages that are being added to the collection.</param>
        public void AddRange(PageHeaderPanel[] settingsPageArray)
        {
            if (settingsPageArray == null) return;
            foreach (PageHeaderPanel bp in settingsPageArray)
            {
                List.Add(bp);
            }
        }

        /// <summary>
        /// Removes the specific page from the settings collection.
        /// </summary>
        /// <param name="settingsPage">The page to be removed from the collection.</param>
        public void RemovePage(PageHeaderPanel settingsPage)
        {
            List.Remove(settingsPage);
        }

        /// <summary>
        /// Determines whether a specific page is in the settings collection.
        /// </summary>
        /// <param name="settingsPage">The page to check for in the collection.</param>
        /// <returns>True if the page is found in the collection, otherwise false.</returns>
        public bool ContainsPage(PageHeaderPanel settingsPage)
        {
            // Read-only lookups use InnerList because they need no notifications.
            return InnerList.Contains(settingsPage);
        }

        /// <summary>
        /// Retrieves the index of a specified page in the collection.
        /// </summary>
        /// <param name="settingsPage">The page to retrieve the index of.</param>
        /// <returns>The zero-based index of the page</returns>
        public int IndexOfPage(PageHeaderPanel settingsPage)
        {
            return InnerList.IndexOf(settingsPage);
        }

        /// <summary>
        /// Gets or sets the page at the specified index.
        /// </summary>
        public PageHeaderPanel this[int index]
        {
            get { return (PageHeaderPanel)InnerList[index]; }
            // Writing through InnerList skips the Set hooks, so a replaced page is neither wired
            // nor shown in the list.
            set { InnerList[index] = value; }
        }

        #region Overrides
        /// <summary>
        /// Performs additional custom processes before inserting a new element into the PageCollection instance.
        /// </summary>
        /// <param name="index">Zero-based index at which to insert element.</param>
        /// <param name="settingsPage">The object to insert. The value can be null.</param>
        protected override void OnInsert(int index, object settingsPage)
        {
            // if the title is not set, set it to the default
            if (settingsPage is PageHeaderPanel && string.IsNullOrEmpty(((PageHeaderPanel)settingsPage).Text))
            {
                // Default names count from the size before insertion, so the first page is
                // "settingsPage1". Names can repeat after removals.
                string text = string.Format("settingsPage{0}", (List.Count + 1));
                ((PageHeaderPanel)settingsPage).Text = text;
            }

            base.OnInsert(index, settingsPage);
        }

        /// <summary>
        /// Performs additional custom processes when removing an element from the PageCollection instance.
        /// </summary>
        /// <param name="index">Zero-based index at which to remove the value.</param>
        /// <param name="settingsPage">The value of the element to remove. The value can be null.</param>
        protected override void OnRemoveComplete(int index, object settingsPage)
        {
            if (owner != null && settingsPage is PageHeaderPanel)
            {
                // Called after removal with the old index; the mapping and list entry for that
                // index go away.
                owner.RemovePageAt(index);
            }
            base.OnRemoveComplete(index, settingsPage);
        }

        protected override void OnClearComplete()
        {
            if (owner != null)
            {
                owner.ClearPages();
            }
            base.OnClearComplete();
        }

        /// <summary>
        /// Performs additional custom processes after inserting a new element into the PageCollection instance.
        /// </summary>
        /// <param name="index">Zero-based index at which the element was inserted.</param>
        /// <param name="settingsPage">The value of the settings page element that was inserted. The value can be null.</param>
        protected override void OnInsertComplete(int index, object settingsPage)
        {
            if (owner != null && settingsPage is PageHeaderPanel)
            {
                // Wiring comes before InsertPage so the page already has the image list and change
                // handlers when listed.
                owner.WirePage((PageHeaderPanel)settingsPage);
                owner.InsertPage(index, ((PageHeaderPanel)settingsPage).Text, ((PageHeaderPanel)settingsPage).ImageIndex);
            }
            base.OnInsertComplete(index, settingsPage);
        }
        #endregion

        #region Fields

        /// <summary>
        /// The control that hold this collection.
        /// </summary>
        protected SettingsControl owner;
        #endregion
    }

    /// <summary>
    /// Defines the design-time behavior of a SettingsControl and its page collection.
    /// </summary>
    internal class    SettingsControlDesigner : ControlDesigner
    {
        /// <summary>
        /// Initializes a new instance of the SettingsControlDesigner class.
        /// </summary>
        public SettingsControlDesigner()
        {
        }

	    /// <summary>
	    /// Returns whether or not this component or its sub-component should be drawn custom.
	    /// </summary>
	    /// <param name="pt">Client location of the mouse pointer.</param>
	    /// <remarks>If this method returns true, the designer will paint over whatever 
	    /// the control would paint graphically and from then on assume responsibility
	    /// for forwarding input and focus events.</remarks>
	    protected override bool GetHitTest(Point pt)
	    {
            // if we have an associated settingsControl, check its client area for the valid hit test
            SettingsControl control = this.Control as SettingsControl;
            // Any point in the client area is passed to the control, so clicks in the page list
            // work at design time.
            if (control != null)
            {
                Rectangle client = control.ClientRectangle;
                bool pointedOn = client.Contains(pt);
                if (pointedOn) return pointedOn;
            }
		    return base.GetHitTest(pt);
	    }

        /// <summary>
        /// Initializes the designer with the specified component
        /// </summary>
        /// <param name="c">The IComponent to associate the designer with</param>
	    public override void Initialize(IComponent c)
	    {
		    base.Initialize (c);
	    }

	    /// <summary>
	    /// Handles the Add Page designer verb.
	    /// </summary>
	    private void AddPage(object sender, EventArgs e)
	    {
		    IDesignerHost host = (IDesignerHost)GetService ( typeof (IDesignerHost));
		    if (host == null) return;

		    SettingsControl settingsControl = this.Control as SettingsControl;
		    if (settingsControl == null) return;

		    // add the page
		    PageHeaderPanel page = (PageHeaderPanel) host.CreateComponent (typeof (PageHeaderPanel));

		    // Let VS know that we are making a change to the settings control. This
		    // causes the undo logic to be invoked and the Save command to be enabled
		    MemberDescriptor pr = TypeDescriptor.GetProperties (settingsControl)["SettingsPages"];
		    // Changing and Changed must bracket the edit for the designer to record undo and mark
		    // the form dirty.
		    RaiseComponentChanging (pr);    
		    settingsControl.Pages.AddPage (page);
		    RaiseComponentChanged (pr, null, null);
	    }

        /// <summary>
        /// Handles the Remove Page designer verb.
        /// </summary>
	    private void RemovePage(object sender, EventArgs e)
	    {
            IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));
            if (host == null) return;

            SettingsControl settingsControl = this.Control as SettingsControl;
            if (settingsControl == null) return;
            
            PageHeaderPanel page = settingsControl.SelectedPage;

            // Let VS know that we are making a change to the settings control. This
            // causes the undo logic to be invoked and the Save command to be enabled
            MemberDescriptor pr = TypeDescriptor.GetProperties(settingsControl)["SettingsPages"];
            RaiseComponentChanging(pr);
            // Removes the selected page; with no selected page this throws.
            settingsControl.Pages.RemovePage(page);
            RaiseComponentChanged(pr, null, null);
        }

        /// <summary>
        /// Gets the designer verbs supported by this designer.
        /// </summary>
        protected DesignerVerbCollection      designerVerbs = null;
        public override DesignerVerbCollection Verbs
        {
            get
            {
                if (this.designerVerbs == null)
                {
                    // Create the list of verbs to show in the property sheet
                    this.designerVerbs = new DesignerVerbCollection();

                    // Add the verbs for adding and removing pages
                    this.designerVerbs.Add(new DesignerVerb("Add Page", new EventHandler(this.AddPage)));
                    // Verbs are built once and reused on every request.
                    this.designerVerbs.Add(new DesignerVerb("Remove Page", new EventHandler(this.RemovePage)));
                }

                // return the total collection
                return this.designerVerbs;
            }
        }
    }
    #endregion
}
