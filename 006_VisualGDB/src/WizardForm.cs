/*
 * Runs a multi-page wizard inside a form, with a banner, a side list of pages, a content panel
 * that shows one page at a time, and a button strip. Button clicks, side-list clicks and page
 * events all lead into WizardGoToPage. On forward moves it checks and commits the pages being
 * passed, then WizardForceFinalizeThenGoToPage swaps the visible page and GlueButtonEvents
 * recomputes the buttons. These share the page array and the current index, which stays -1 until
 * the first page is shown. Finishing checks the remaining pages, commits every enabled page in
 * Finish mode, raises Finished and sets DialogResult to OK.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public class WizardForm : FormBase
{
    // Public constructor
    public WizardForm(string wizardName, params PageBase[] pageList)
    {
        this.InitializeComponent();

        wizardPageList = pageList;

        // For each page
        foreach (PageBase wizardPage in wizardPageList)
        {
            // Initialize its properties
            wizardPage.Dock = DockStyle.Fill;
            // Each page is initialized and created before its events are subscribed, so anything
            // it raises during these two calls is not received here.
            wizardPage.ChangePageState(PageBase.ActivationMode.Initialize);
            wizardPage.EnsureCreated();

            // Glue it to our event functions
            wizardPage.PageStateChanged += new System.EventHandler(this.Wizard_OnPageChanged);
            wizardPage.CheckErrorState += new PageBase.PageEventHandler(this.Wizard_OnCheckErrorRelay);
            wizardPage.CompleteChanged += new EventHandler(this.Wizard_OnCompleteRelay);
            wizardPage.CancelRequested += new EventHandler(this.Wizard_OnCancelRelay);
        }

        // Tell the page list about our pages
        wizardPageList1.Init(pageList);

        // Provide a nice title
        wizardBanner.Title = wizardName;
        Text = wizardName;

        // Auto-adjust our minimum size based on our pages
        this.UpdateMinimumSize(pageList);

        // We're at the beginning
        wizardCurrentPageIndex = -1;
        // Starting from -1 makes WizardGoToPage take its first-visit branch, which activates page
        // 0 without any checks. With an empty page list the call returns early and the index stays
        // -1, which the event handlers test for.
        WizardGoToPage(0);
    }

    public delegate void ExceptionHandler(Exception exception);
    /// <summary>
    /// When set, this receives each non-cancellation exception that Trap gets, and no message box
    /// is shown.
    /// </summary>
    public ExceptionHandler errorHandler;

    /// <summary>
    /// Cancelled is raised only by RaiseCancelled, which is reached from a page's CancelRequested
    /// event or an outside caller; the Cancel button sets DialogResult without raising it.
    /// </summary>
    public event EventHandler Cancelled;
    public event EventHandler Finished;
    private void Wizard_OnCancelRelay(object bogus, System.EventArgs args)
    {
        RaiseCancelled();
    }
    public void RaiseCancelled()
    {
        if (Cancelled != null)
        {
            Cancelled(this, System.EventArgs.Empty);
        }
    }

    // Refresh the button state
    private void Wizard_OnCheckErrorRelay(PageBase o_that)
    {
        GlueButtonEvents();
    }

    private void Wizard_OnPageChanged(object bogus, System.EventArgs args)
    {
        if (wizardCurrentPageIndex == -1) return;

        // Only state changes from the page on screen refresh the buttons; other pages' changes are
        // ignored, as is everything before the first page is shown.
        if (bogus != wizardPageList[wizardCurrentPageIndex])
        {
            return;
        }

        // Refresh the button state
        GlueButtonEvents();
    }

    /// <summary>
    /// The form's size minus the content panel's size is the fixed padding around the panel, and
    /// adding the largest page minimum gives the form minimum. For example, an 836x649 form with a
    /// 640x480 panel leaves 196x169, and a largest page minimum of 700x500 makes the form minimum
    /// 896x669.
    /// </summary>
    protected void UpdateMinimumSize(params PageBase[] pageList)
    {
        // Get our current size
        Size minSize = Size;

        // Back off the "holder"
        minSize.Width -= panelParent.Width;
        minSize.Height -= panelParent.Height;

        // Figure out the minimum size of our panelParent
        Size largestChildSize = panelParent.MinimumSize;
        // Width and height are maximized separately, starting from the panel's own MinimumSize, so
        // the result can combine the widest and tallest of different pages.
        foreach (PageBase wizardPage in pageList)
        {
            if (wizardPage.MinimumSize.Width > largestChildSize.Width)
            {
                largestChildSize.Width = wizardPage.MinimumSize.Width;
            }
            if (wizardPage.MinimumSize.Height > largestChildSize.Height)
            {
                largestChildSize.Height = wizardPage.MinimumSize.Height;
            }
        }

        // Add the "adjusted" size
        minSize.Width += largestChildSize.Width;
        minSize.Height += largestChildSize.Height;

        // Note: The height of our wizardButtons is included in our
        //      own height padding.
        MinimumSize = minSize;
    }

    public Image BannerImage
    {
        get { return wizardBanner.Image; }
        set { wizardBanner.Image = value; }
    }

    /// <summary>
    /// Recomputes the button strip from the current page. The neighbour searches return the same
    /// index when no enabled page lies before or after, which is how first and last are detected.
    /// </summary>
    private void GlueButtonEvents()
    {
        bool wizardAtFirst = (WizardGetPrevIndex(wizardCurrentPageIndex) == wizardCurrentPageIndex);
        bool wizardAtLast = WizardGetNextIndex(wizardCurrentPageIndex) == wizardCurrentPageIndex;

        // Get message to user

        string stateMessage = wizardPageList[wizardCurrentPageIndex].StateMessage;

        wizardButtons1.StateMessage = stateMessage;

        // The fourth flag passed to SetState is true when the page has a state message or, failing
        // that, when some later enabled page is still incomplete; AlwaysDisallowContinue forces it
        // false either way.
        bool messageToUser = stateMessage != null;

        if (!messageToUser)
        {
            // Check if there are later pages that still have to be completed
            bool wizardCouldHasNext = false;
            for (int searchForNextPage = wizardCurrentPageIndex + 1; searchForNextPage < wizardPageList.Length; searchForNextPage++)
            {
                if (wizardPageList[searchForNextPage].IsEnabled && !wizardPageList[searchForNextPage].IsComplete)
                {
                    wizardCouldHasNext = true;
                    break;
                }
            }

            messageToUser = wizardCouldHasNext;
        }
        if (wizardPageList[wizardCurrentPageIndex].AlwaysDisallowContinue)
        {
            messageToUser = false;
        }

        wizardButtons1.SetState
            (wizardAtFirst, wizardAtLast, stateMessage != null, messageToUser);

        // Both are reassigned on every refresh, so Enter and Escape act on whichever button
        // instances the strip currently exposes.
        AcceptButton = wizardButtons1.NextButton;
        CancelButton = wizardButtons1.CancelButton;
    }

    // Move to the given page
    public void NavigateToPage(PageBase page)
    {
        // Pages are matched by reference, so a page not in the array leaves the wizard where it
        // is.
        for (int index = 0; index < wizardPageList.Length; index++)
        {
            if (page == wizardPageList[index])
            {
                WizardGoToPage(index);
                return;
            }
        }
    }

    // Move to the specified page
    private void WizardGoToPage(int index)
    {
        // Out-of-range indexes are ignored, which also covers calls made when the page array is
        // empty.
        if (index < 0 || index >= wizardPageList.Length)
        {
            return;
        }

        // Moving back, or to the same page, tells the target it is revisited and always proceeds,
        // even if that call throws. Moving forward goes through Wizard_OnCheckErrorAll, which may
        // stop on an earlier page instead.
        if (wizardCurrentPageIndex == -1)
        {
            wizardPageList[index].ChangePageState(PageBase.ActivationMode.Activate);
        }
        else if (index <= wizardCurrentPageIndex)
        {
            // Tell the page that it is being revisited
            try
            {
                wizardPageList[index].ChangePageState(PageBase.ActivationMode.Revisit);
            }
            catch (System.Exception exception)
            {
                // Ignore user cancelations
                if (!(exception is System.OperationCanceledException))
                {
                    Trap(exception);
                }
            }
        }
        else
        {
            if (!Wizard_OnCheckErrorAll(index))
            {
                return;
            }
        }

        WizardForceFinalizeThenGoToPage(index);
        panelParent.Focus();
    }

    /// <summary>
    /// Walks from the current page up to index inclusive, skipping disabled pages. Each page but
    /// the current one is activated, and each page but the target must be complete and is then
    /// committed in Advance mode. For example, going from page 1 to page 3 with all pages enabled,
    /// page 1 is checked and committed, page 2 is activated, checked and committed, and page 3 is
    /// only activated. The first incomplete or throwing page is shown instead, and false is
    /// returned.
    /// </summary>
    private bool Wizard_OnCheckErrorAll(int index)
    {
        // Ask all pages to make sure they can be finished
        for (int int_searchFromCurrent = wizardCurrentPageIndex; int_searchFromCurrent <= index; int_searchFromCurrent++)
        {
            // Wizard_OnFinish passes the array length as index, so this check skips that position
            // and every remaining page gets checked and committed.
            if (int_searchFromCurrent >= wizardPageList.Length || !wizardPageList[int_searchFromCurrent].IsEnabled)
            {
                continue;
            }

            try
            {
                // Activate the pages being passed through
                if (int_searchFromCurrent != wizardCurrentPageIndex)
                    wizardPageList[int_searchFromCurrent].ChangePageState(PageBase.ActivationMode.Activate);

                // Ask the page if it can be finished
                if (int_searchFromCurrent != index)
                {
                    wizardPageList[int_searchFromCurrent].EnsureCreated();

                    if (!wizardPageList[int_searchFromCurrent].IsComplete)
                    {
                        WizardForceFinalizeThenGoToPage(int_searchFromCurrent);

                        return false;
                    }
                    else
                    {
                        wizardPageList[int_searchFromCurrent].Commit(PageBase.CommitMode.Advance);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // The failing page is shown before the error is reported, so the user is left on
                // the page that raised it.
                WizardForceFinalizeThenGoToPage(int_searchFromCurrent);

                // Ignore user cancelations
                if (!(exception is System.OperationCanceledException))
                {
                    this.Trap(exception);
                }
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Switches pages with no checks; callers decide whether the move is allowed, and it is also
    /// used to land on a page that failed a check.
    /// </summary>
    private void WizardForceFinalizeThenGoToPage(int index)
    {
        PageBase wizardPage = wizardPageList[index];

        wizardPage.EnsureCreated();

        // Remember the new page
        wizardCurrentPageIndex = index;

        // Refresh the page list (make sure we show the highlighted page)
        wizardPageList1.SelectionIndex = index;

        // New page
        if (wizardPage != wizardCurrentPage)
        {
            // Turn off the old page
            if (wizardCurrentPage != null)
            {
                // The old page is only hidden, not removed, while the new one is reparented into
                // the content panel. wizardCurrentPage records the visible page, so revisiting the
                // same page skips this swap.
                wizardCurrentPage.Visible = false;
            }

            wizardPage.Parent = panelParent;
            wizardPage.Visible = true;

            wizardCurrentPage = wizardPage;
        }

        GlueButtonEvents();
    }

    // Get index of next page, or same index if there is no such page
    private int WizardGetNextIndex(int index)
    {
        // Example: with pages 0 and 2 enabled and page 1 disabled, the next index from 0 is 2, and
        // from 2 it is 2 itself, which GlueButtonEvents reads as being on the last page.
        for (int searchForNextPage = index + 1; searchForNextPage < wizardPageList.Length; searchForNextPage++)
        {
            if (wizardPageList[searchForNextPage].IsEnabled)
            {
                return searchForNextPage;
            }
        }

        return index;
    }

    // Get index of previous page, or same index if there is no such page
    private int WizardGetPrevIndex(int index)
    {
        for (int searchForPrevPage = index - 1; searchForPrevPage >= 0; searchForPrevPage--)
        {
            if (wizardPageList[searchForPrevPage].IsEnabled)
            {
                return searchForPrevPage;
            }
        }

        return index;
    }

    /// <summary>
    /// Prev moves backwards, so it takes the revisit branch without checks, while Next runs the
    /// forward checks. With no enabled neighbour the same index is passed, which just revisits the
    /// current page.
    /// </summary>
    private void Wizard_OnButtonClick(WizardButtons sender, WizardButtons.ButtonAction buttonCode)
    {
        switch (buttonCode)
        {
            case WizardButtons.ButtonAction.Cancel:
                // On a form shown with ShowDialog, setting DialogResult closes it.
                DialogResult = DialogResult.Cancel;
                break;

            case WizardButtons.ButtonAction.Next:
                WizardGoToPage(WizardGetNextIndex(wizardCurrentPageIndex));
                break;

            case WizardButtons.ButtonAction.Prev:
                WizardGoToPage(WizardGetPrevIndex(wizardCurrentPageIndex));
                break;

            case WizardButtons.ButtonAction.Finish:
                Wizard_OnFinish();
                break;
        }
    }

    /// <summary>
    /// Any page's CompleteChanged event lands here, but only the current page's IsComplete counts.
    /// When it is complete, the wizard moves on to the next enabled page, or finishes when none
    /// remains.
    /// </summary>
    private void Wizard_OnCompleteRelay(object bogus, System.EventArgs args)
    {
        if (wizardCurrentPageIndex == -1 || !wizardPageList[wizardCurrentPageIndex].IsComplete)
        {
            return;
        }

        int n_next = WizardGetNextIndex(wizardCurrentPageIndex);
        if (n_next == wizardCurrentPageIndex)
        {
            Wizard_OnFinish();
        }
        else
        {
            WizardGoToPage(n_next);
        }
    }

    /// <summary>
    /// Runs in two passes. First, Wizard_OnCheckErrorAll checks the current page and every later
    /// enabled page and commits them in Advance mode. Then every enabled page from the first onward
    /// is committed in Finish mode, in order. A failure in the second pass shows that page and
    /// stops before Finished is raised; the outer catch reports anything else thrown, such as from
    /// Finished handlers.
    /// </summary>
    private void Wizard_OnFinish()
    {
        try
        {
            if (!Wizard_OnCheckErrorAll(wizardPageList.Length))
            {
                return;
            }

            for (int n_finish = 0; n_finish < wizardPageList.Length; n_finish++)
            {
                try
                {
                    if (!wizardPageList[n_finish].IsEnabled)
                    {
                        continue;
                    }

                    wizardPageList[n_finish].Commit(PageBase.CommitMode.Finish);
                }
                catch (System.Exception exception)
                {
                    WizardForceFinalizeThenGoToPage(n_finish);
                    // Ignore user cancelations
                    if (!(exception is System.OperationCanceledException))
                    {
                        this.Trap(exception);
                    }
                    return;
                }
            }

            if (Finished != null)
            {
                Finished(this, System.EventArgs.Empty);
            }

            DialogResult = DialogResult.OK;
        }
        catch (System.Exception exception)
        {
            // Ignore user cancelations
            if (!(exception is System.OperationCanceledException))
            {
                this.Trap(exception);
            }
        }
    }

    /// <summary>
    /// Callers filter out cancellations before calling this. The message box caption is the form's
    /// Text, which the constructor set to the wizard name.
    /// </summary>
    private void Trap(System.Exception exception)
    {
        if (errorHandler != null)
        {
            errorHandler.Invoke(exception);
        }
        else
        {
            MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A click in the side list goes through the same checks as the Next button, so jumping ahead
    /// still checks and commits the skipped pages.
    /// </summary>
    private void Wizard_OnPageListIndexChanged(WizardPageList sender, int index)
    {
        WizardGoToPage(index);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (this.components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Lays out an 80-pixel banner across the top and a 174-pixel page list down the left. The
    /// content panel and button strip sit to the right of the list, with the strip taking the
    /// bottom 44 pixels of the 610-pixel client area. The content panel is anchored on all sides so
    /// it grows with the form, and the MinimumSize set here is replaced by UpdateMinimumSize in the
    /// constructor.
    /// </summary>
    private void InitializeComponent()
    {
        this.panelParent = new System.Windows.Forms.Panel();
        this.wizardButtons1 = new WizardButtons();
        this.wizardPageList1 = new WizardPageList();
        this.wizardBanner = new WizardBanner();
        this.panel2 = new System.Windows.Forms.Panel();
        this.panel2.SuspendLayout();
        this.SuspendLayout();
        // 
        // panel1
        // 
        this.panelParent.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.panelParent.BackColor = System.Drawing.SystemColors.Control;
        this.panelParent.Location = new System.Drawing.Point(180, 80);
        this.panelParent.Name = "panel1";
        this.panelParent.Size = new System.Drawing.Size(640, 480);
        this.panelParent.TabIndex = 3;
        // 
        // wizardButtons1
        // 
        this.wizardButtons1.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.wizardButtons1.BackColor = System.Drawing.SystemColors.Control;
        this.wizardButtons1.Location = new System.Drawing.Point(180, 566);
        this.wizardButtons1.Name = "wizardButtons1";
        this.wizardButtons1.Size = new System.Drawing.Size(640, 44);
        this.wizardButtons1.TabIndex = 5;
        this.wizardButtons1.ButtonClicked += new WizardButtons.ButtonClickHandler(this.Wizard_OnButtonClick);
        // 
        // wizardPageList1
        // 
        this.wizardPageList1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.wizardPageList1.BackColor = System.Drawing.SystemColors.Control;
        this.wizardPageList1.Location = new System.Drawing.Point(0, 80);
        this.wizardPageList1.Name = "wizardPageList1";
        this.wizardPageList1.Size = new System.Drawing.Size(174, 530);
        this.wizardPageList1.SelectionIndex = 0;
        this.wizardPageList1.TabIndex = 2;
        this.wizardPageList1.IndexChanged += new WizardPageList.PageListHandler(this.Wizard_OnPageListIndexChanged);
        // 
        // wizardBanner
        // 
        this.wizardBanner.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.wizardBanner.BackColor = System.Drawing.SystemColors.ControlLightLight;
        this.wizardBanner.Title = "Wizard name";
        this.wizardBanner.Image = null;
        this.wizardBanner.Location = new System.Drawing.Point(0, 0);
        this.wizardBanner.Name = "wizardBanner1";
        this.wizardBanner.Size = new System.Drawing.Size(820, 80);
        this.wizardBanner.TabIndex = 1;
        // 
        // panel2
        // 
        this.panel2.Controls.Add(this.panelParent);
        this.panel2.Controls.Add(this.wizardButtons1);
        this.panel2.Controls.Add(this.wizardBanner);
        this.panel2.Controls.Add(this.wizardPageList1);
        this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.panel2.Location = new System.Drawing.Point(0, 0);
        this.panel2.Name = "panel2";
        this.panel2.Size = new System.Drawing.Size(820, 610);
        this.panel2.TabIndex = 6;
        // 
        // WizardForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.BackColor = System.Drawing.SystemColors.ControlLightLight;
        this.ClientSize = new System.Drawing.Size(820, 610);
        this.Controls.Add(this.panel2);
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(836, 400);
        this.Name = "WizardForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Form1";
        this.panel2.ResumeLayout(false);
        this.ResumeLayout(false);
    }

    #endregion

    private PageBase[] wizardPageList;
    /// <summary>
    /// -1 until the first page is shown; afterwards the index of the displayed page.
    /// </summary>
    private int wizardCurrentPageIndex;

    private PageBase wizardCurrentPage;
    private System.ComponentModel.IContainer components;
    private WizardBanner wizardBanner;
    private WizardButtons wizardButtons1;
    private System.Windows.Forms.Panel panelParent;
    private System.Windows.Forms.Panel panel2;
    private WizardPageList wizardPageList1;
}
