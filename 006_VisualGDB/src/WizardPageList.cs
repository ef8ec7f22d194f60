using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

#region class WizardPageList

/// <summary>
/// Summary description for WizardPageList.
/// </summary>
public class WizardPageList : DpiAwareUserControl
{
	#region class PageLinkLabel

	/// <summary>
	/// Link label that remembers which page it stands for and its position in the list, so click
	/// and status events can be mapped back to a page.
	/// </summary>
	private class PageLinkLabel : LinkLabel
	{
		public int PageIndex;
		public PageBase Page;
		public PageBase.PageEventHandler StatusHandler;
		private bool m_bHighlighted;

		/// <summary>
		/// Whether the label is drawn as the selected page
		/// </summary>
		public bool Highlighted
		{
			get
			{
				return m_bHighlighted;
			}
			set
			{
				// Skips repainting when the state is unchanged.
				if (m_bHighlighted == value)
					return;

				m_bHighlighted = value;
				if (value)
				{
					this.BackColor = SystemColors.Highlight;
					LinkColor = VisitedLinkColor = SystemColors.HighlightText;
					return;
				}
				this.BackColor = SystemColors.ButtonFace;
				LinkColor = VisitedLinkColor = SystemColors.ControlText;
			}
		}

		/// <summary>
		/// Kept apart from Visible because in WinForms Visible also reads false while the parent is
		/// hidden, so it cannot record this label's own state.
		/// </summary>
		public bool IsShown = true;
	}

	#endregion

	#region class PageHandler

	/// <summary>
	/// One instance per page, so each StatusChanged handler knows its page's index without
	/// searching the list.
	/// </summary>
	private sealed class PageHandler
	{
		public object pageIndex;
		public WizardPageList owner;

		internal void HandleStatusChanged(PageBase page)
		{
			// Unboxes the index stored by Init; pageIndex must always hold an int.
			this.owner.SetPageShown((int)this.pageIndex, page.IsListed);
		}
	}

	#endregion
	private List<PageLinkLabel> m_vecPages = new List<PageLinkLabel>();
	private int m_selectedPage;

	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components;
	private LinkLabel m_linkLabel;

	#region WizardPageList Constructor
	public WizardPageList()
	{
		// This call is required by the Windows.Forms Designer.
		InitializeComponent();

		// The designer label is only a template for position, size, font and colours; it is never
		// shown.
		m_linkLabel.Visible = false;
	}
	#endregion

	/// <summary>
	/// Sets the items in the list
	/// </summary>
	/// <param name="arrItems">An array of items that tells the control what nodes to create.</param>
	public void Init(PageBase[] arrItems)
	{
		// Create the child items
		foreach( PageLinkLabel item in m_vecPages )
		{
			item.Page.ValidityChanged -= new EventHandler(OnPageValidityChanged);
			item.Page.StatusChanged -= item.StatusHandler;
			item.Dispose();
		}
		m_vecPages.Clear();

		// Labels are stacked from the template's top, one pixel apart; with the template at Top 0
		// and 38 high, tops are 0, 39, 78.
		int nLastBottom = m_linkLabel.Top;

		// Create the controls   
		PageLinkLabel tmp;
		for( int i = 0; i < arrItems.Length; ++i )
		{
			PageHandler theListener = new PageHandler( );
			theListener.owner = this;

			PageBase item = arrItems[i];

			// Create the new control
			tmp = new PageLinkLabel();
			tmp.Left = m_linkLabel.Left;
			tmp.Top = nLastBottom;
			tmp.Size = m_linkLabel.Size;
			tmp.TextAlign = m_linkLabel.TextAlign;
			tmp.Font = m_linkLabel.Font;
			tmp.LinkColor = m_linkLabel.LinkColor;
			tmp.VisitedLinkColor = m_linkLabel.VisitedLinkColor;
			tmp.LinkBehavior = m_linkLabel.LinkBehavior;
			tmp.Parent = this;
			tmp.Visible = true;
			tmp.Anchor = m_linkLabel.Anchor;
			tmp.PageIndex = i;
			tmp.Page = item;
			tmp.Text = item.Text;
			tmp.Click += new EventHandler(OnChildClick);

			// Handle the page state change events
			item.ValidityChanged += new EventHandler(OnPageValidityChanged);

			theListener.pageIndex = i;
			tmp.StatusHandler = new PageBase.PageEventHandler(theListener.HandleStatusChanged);
			item.StatusChanged += tmp.StatusHandler;

			nLastBottom = tmp.Bottom + 1;

			// Store the item
			m_vecPages.Add(tmp);

			// Keeps the page's flag in step with the label's initial IsShown of true.
			item.IsListed = true;
		}
	}

	#region Hidding & showing items

	/// <summary>
	/// Shows or hides a page and updates the enabled states
	/// </summary>
	/// <param name="nIndex">Index of the page</param>
	/// <param name="bShown">Whether the page should be shown</param>
	private void SetPageShown(int nIndex, bool bShown)
	{
		if (bShown)
			ShowPage(nIndex);
		else
			HidePage(nIndex);

		// Enabled states depend on which pages are shown, so they are recomputed after every
		// change.
		SetWizardStates( );
	}

	/// <summary>
	/// Shows a page of the wizard pages in the list
	/// </summary>
	/// <param name="nIndex">Index of the page to unhide</param>
	protected void ShowPage(int nIndex)
	{
		if (nIndex < 0 || nIndex >= m_vecPages.Count)
			return;

		// Tracks the bottom of the last listed label seen. The shown label itself takes the else
		// branch, so it goes right under that bottom and every later listed label follows it.
		int nLastBottom = -1;
		bool bFound = false;

		for (int i = 0; i < m_vecPages.Count; i++)
		{
			if (i == nIndex)
			{
				// Check if we are already visible
				if (m_vecPages[i].IsShown)
					return;

				// Update that it is now visible
				m_vecPages[i].Visible = true;
				m_vecPages[i].IsShown = true;
				bFound = true;
			}

			if (m_vecPages[i].Page.IsListed)
			{
				// If we haven't found the first visible yet then don't
				// update the item
				if (!bFound)
					nLastBottom = m_vecPages[i].Bottom + 1;
				// It has been found and it isn't the one we unhide so
				// we can update it's position
				else
				{
					m_vecPages[i].Top = nLastBottom;
					nLastBottom = m_vecPages[i].Bottom + 1;
				}
			}
		}
	}

	/// <summary>
	/// Hides a page of the wizard pages in the list
	/// </summary>
	/// <param name="nIndex">Index of the page to hide</param>
	protected void HidePage(int nIndex)
	{
		if (nIndex < 0 || nIndex >= m_vecPages.Count)
			return;

		int nLastBottom = -1;

		for (int i = 0; i < m_vecPages.Count; i++)
		{
			if (i == nIndex)
			{
				// Check to see if we're already hidden
				if (!m_vecPages[i].IsShown)
					return;

				// Update so that we are now hidden
				nLastBottom = m_vecPages[i].Top;
				m_vecPages[i].Visible = false;
				m_vecPages[i].IsShown = false;
			}
			else if (nLastBottom != -1 && m_vecPages[i].Page.IsListed)
			{
				m_vecPages[i].Top = nLastBottom;
				nLastBottom = m_vecPages[i].Bottom + 1;
			}
		}
	}
	#endregion

	#region Page selections


	#region IndexChanged Event
	public delegate void PageListHandler(WizardPageList theList, int nIndex);
	/// <summary>
	/// Event that triggers when a page in the list is clicked
	/// </summary>
	public event PageListHandler IndexChanged;
	#endregion

	private void OnChildClick(object sender, EventArgs e)
	{
		int nIndex = (sender as PageLinkLabel).PageIndex;
		if (IndexChanged != null)
			IndexChanged(this, nIndex);
	}

	/// <summary>
	/// Gets or sets the selected page in the list and updates
	/// the highlighting and the enabled states of the pages
	/// </summary>
	public int SelectionIndex
	{
		get
		{
			return m_selectedPage;
		}
		set
		{
			// Record the selection change
			m_selectedPage = value;

			// Update all the pages
			foreach (PageLinkLabel item in m_vecPages)
			{
				// A value matching no index leaves no label highlighted.
				item.Highlighted = item.PageIndex == value;
			}

			SetWizardStates( );
		}
	}


	private void SetWizardStates( )
	{
		bool bSeenInvalid = false;
		for( int i = 0; i < this.m_vecPages.Count; i++ )
		{
			// Pages up to the selected one stay enabled. Later pages are disabled once an earlier
			// shown page is invalid. With page 1 selected and page 2 invalid, pages 0–2 stay
			// enabled and page 3 onward is disabled. Hidden invalid pages never block.
			this.m_vecPages[i].Enabled = !bSeenInvalid || !(i > m_selectedPage);
			// Check if this is an invalid page

			if( m_vecPages[i].IsShown && !m_vecPages[i].Page.IsValid )
				bSeenInvalid = true;
		}
	}
	#endregion

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

	#region Component Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.m_linkLabel = new System.Windows.Forms.LinkLabel();
		this.SuspendLayout();
		// 
		// linkLabel
		// 
		this.m_linkLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right);
		this.m_linkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
		this.m_linkLabel.LinkColor = System.Drawing.Color.Black;
		this.m_linkLabel.Location = new System.Drawing.Point(3, 0);
		this.m_linkLabel.Name = "linkLabel1";
		this.m_linkLabel.Size = new System.Drawing.Size(174, 38);
		this.m_linkLabel.TabIndex = 1;
		this.m_linkLabel.TabStop = true;
		this.m_linkLabel.Text = "Page 1";
		this.m_linkLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this.m_linkLabel.VisitedLinkColor = System.Drawing.Color.Black;
		// 
		// WizardPageList
		// 
		this.Controls.Add(this.m_linkLabel);
		this.Name = "WizardPageList";
		this.Size = new System.Drawing.Size(180, 530);
		this.ResumeLayout(false);

	}
	#endregion

	private void OnPageValidityChanged(object sender, EventArgs e)
	{
		SetWizardStates( );
	}
}

#endregion
