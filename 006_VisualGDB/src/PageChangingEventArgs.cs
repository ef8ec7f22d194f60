using System;
using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// Handles the PageDeselecting event in <see cref="SettingsControl"/>.
/// </summary>
/// <seealso cref="SettingsControl"/>
public class PageChangingEventArgs : System.ComponentModel.CancelEventArgs
{
    /// <summary>
    /// The page that is associated with this event.
    /// </summary>
    protected PageHeaderPanel  page            = null;

    /// <summary>
    /// Gets the page associated with this event.
    /// </summary>
    public PageHeaderPanel Page
    {
        // Null unless a page was given to the constructor.
        get { return this.page; }
    }


    /// <summary>
    /// The index of the page that is associated with this event.
    /// </summary>
    protected int           pageIndex            = -1;


    /// <summary>
    /// Gets the page index associated with this event.
    /// </summary>
    public int Index { get { return this.pageIndex; } }


    /// <summary>
    /// Initializes a new instance of the PageChangingEventArgs class.
    /// </summary>
    /// <param name="page">A reference to the <see cref="PageHeaderPanel"/> object associated with this event.</param>
    /// <param name="index">The index of the <see cref="PageHeaderPanel"/> associated with this event.</param>
    /// <param name="cancel">Whether or not the current page selection should be cancelled.</param>
    public PageChangingEventArgs (PageHeaderPanel page, int index, bool cancel) :
		base(cancel)
	{
		// The index is stored as given; no check ties it to the page.
		this.page = page;
        this.pageIndex = index;
	}
}
