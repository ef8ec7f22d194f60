using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;

/// <summary>
/// A search box consisting of a text box and a search button.
/// </summary>
public class PageSearchBox : DpiAwareUserControl
{
    /// <summary>
    /// Browsable(false) keeps this out of the designer's property grid.
    /// </summary>
    [Description("The text to search for."), Browsable(false)]
    public string SearchText
    {
        get { return ctxtSearch.Text; }
        set { ctxtSearch.Text = value; }
    }

    /// <summary>Initializes a new instance of the PageSearchBox class</summary>
    public PageSearchBox()
    {
        InitializeComponent();
    }

    /// <summary>Disposes up all used resources</summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Raises the search event when the button is clicked.</summary>
    private void OnClick(object sender, EventArgs e)
    {
        OnSearchRequested();
    }

    /// <summary>
    /// Wired to KeyDown, so Enter in the text box searches just like the button.
    /// </summary>
    private void OnKeyPress(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
            OnSearchRequested();
    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button btnSearch;
    private CueTextBox ctxtSearch;

    /// <summary>Raised when a search is requested</summary>
    public event EventHandler SearchControlsRequested
    {
        // Handlers added through SearchControlsRequested are stored in SearchInternal, which OnSearchRequested
        // raises.
        add { SearchInternal += value; }
        remove { SearchInternal -= value; }
    }

    /// <summary>Raises the search event</summary>
    protected void OnSearchRequested()
    {
        // With no subscribers nothing happens. Handlers receive null event args and must not read
        // them.
        if (SearchInternal != null)
            SearchInternal(this, null);
    }

    private EventHandler SearchInternal;

    #region Component Designer generated code

    /// <summary>Required method for Designer support - do not modify the contents of this method with the code editor</summary>
    void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PageSearchBox));
        this.btnSearch = new System.Windows.Forms.Button();
        this.ctxtSearch = new CueTextBox();
        this.SuspendLayout();
        // 
        // btnSearch
        // 
        this.btnSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnSearch.Image = ((System.Drawing.Image)(resources.GetObject("btnSearch.Image")));
        this.btnSearch.Location = new System.Drawing.Point(161, 0);
        this.btnSearch.Name = "btnSearch";
        this.btnSearch.Size = new System.Drawing.Size(26, 24);
        this.btnSearch.TabIndex = 1;
        this.btnSearch.UseVisualStyleBackColor = true;
        this.btnSearch.Click += new System.EventHandler(this.OnClick);
        // 
        // ctxtSearch
        // 
        this.ctxtSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left |
        System.Windows.Forms.AnchorStyles.Right)));
        this.ctxtSearch.CueText = "Search";
        this.ctxtSearch.Location = new System.Drawing.Point(0, 2);
        this.ctxtSearch.Name = "ctxtSearch";
        this.ctxtSearch.Size = new System.Drawing.Size(164, 20);
        this.ctxtSearch.TabIndex = 0;
        this.ctxtSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyPress);
        // 
        // SearchBox
        // 
        this.Controls.Add(this.btnSearch);
        this.Controls.Add(this.ctxtSearch);
        this.Name = "SearchBox";
        this.Size = new System.Drawing.Size(187, 24);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    #endregion
}
