using System.Windows.Forms;

public class FlickerFreeTreeView : TreeView
{
	public FlickerFreeTreeView()
	{
		// Painting only in WM_PAINT into an off-screen buffer, together with dropping the erase
		// message below, means the control is never cleared to background between frames.
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		//use OnNotifyMessage trick
		SetStyle(ControlStyles.EnableNotifyMessage, true);
	}

	/// <summary>
	/// Every message except the erase request is passed on unchanged.
	/// </summary>
	protected override void OnNotifyMessage(Message m)
	{
		if (m.Msg != 0x14)
		{
			// Filter out the WM_ERASEBKGND message
			base.OnNotifyMessage(m);
		}
	}
}
public class FlickerFreeListView : ListView
{
	public FlickerFreeListView()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		//use OnNotifyMessage trick
		SetStyle(ControlStyles.EnableNotifyMessage, true);
	}

	protected override void OnNotifyMessage(Message m)
	{
		if (m.Msg != 0x14)
		{
			// Filter out the WM_ERASEBKGND message
			base.OnNotifyMessage(m);
		}
	}
}
