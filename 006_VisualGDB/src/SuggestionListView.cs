/*
 * A ListView that takes keystrokes before normal list handling and routes them to an IWindowHost,
 * so the host keeps editing its text while the list is open. Escape or Menu hides the parent;
 * Return, Space or Tab accepts the focused item; arrow, Home, End and Delete keys, and typed
 * characters, go to the host. With no Controller every message goes to the base class.
 */
using System;
using System.Windows.Forms;

internal partial class SuggestionListView : ListView
{
	const int WM_KEYDOWN = 0x0100;
	const int WM_CHAR = 0x0102;
	const int WM_SYSKEYDOWN = 0x0104;
	
	public IWindowHost Controller;
	
	public SuggestionListView() : base()
	{
		InitializeComponent();
	}

	public override bool PreProcessMessage(ref Message msg)
	{
		if (Controller != null)
		{
			if (msg.Msg == WM_KEYDOWN || msg.Msg == WM_SYSKEYDOWN)
			{
				// WParam holds the virtual-key code, without modifier bits.
				Keys keyData = (Keys)(int)msg.WParam;
			
				if (HandlingShortcut(keyData))
					return true;				
			
				switch (keyData)
				{
						case Keys.Left:
						case Keys.Right:
						case Keys.Home:
						case Keys.End:
						case Keys.Delete:
						// Tab reaches this case only when no item is focused; otherwise
						// HandlingShortcut consumes it.
						case Keys.Tab:
							Controller.ProcessMessage(msg);
							
							if (keyData == Keys.Home)
							{
								if (this.Items.Count > 0)
								{
									this.SelectedItems.Clear();
									this.Items[0].Selected = true;
									this.FocusedItem = this.Items[0];
									this.FocusedItem.EnsureVisible();
								}
							}
							else if (keyData == Keys.End)
							{
								if (this.Items.Count > 0)
								{
									this.SelectedItems.Clear();
									this.Items[this.Items.Count-1].Selected = true;
									this.FocusedItem = this.Items[this.Items.Count-1];
									this.FocusedItem.EnsureVisible();
								}
							}

							return true;
					}
				}
			
				if (msg.Msg == WM_CHAR)
				{
					Controller.ProcessMessage(msg);
					return true;
				}
			}
			
		return base.PreProcessMessage(ref msg);
	}

	private bool HandlingShortcut(Keys key)
	{
		if (key == Keys.Escape || key == Keys.Menu)
		{
			Parent.Hide();
			return true;
		}
		else if (key == Keys.Return || key == Keys.Space || key == Keys.Tab)
		{
			if (Controller != null)
			{
				IProjectInfo item = FocusedItem?.Tag as IProjectInfo;
				if (item == null)
					return false;

				Parent.Hide();
				
				// Space accepts the item only when the host's Title is a prefix of the item's
				// name. Otherwise a Space character is sent to the host control, so title "x" with
				// item "load" types a space.
				if (key == Keys.Space)
				{
					if (Controller.Title.Length > item.Name.Length || 
						item.Name.Substring(0, Controller.Title.Length) != Controller.Title)
					{
						Controller.ProcessMessage(Message.Create(Controller.HostControl.Handle, WM_CHAR, (IntPtr)(int)Keys.Space, IntPtr.Zero));
						return true;
					}
				}
				
				Controller.ProcessKey(item, key);
			}
			
			return true;
		}
		
		return false;
	}
	
	protected override void OnDoubleClick(EventArgs e)
	{
		AcceptSelected();
		base.OnDoubleClick(e);
	}
	
	/// <summary>
	/// Hides the parent, then passes the selected item to the host with Keys.None.
	/// </summary>
	public void AcceptSelected()
	{
		if (Controller != null && this.SelectedItems.Count > 0)
		{
			IProjectInfo item = (IProjectInfo)this.SelectedItems[0].Tag;
				
			Parent.Hide();
				
			Controller.ProcessKey(item, Keys.None);
		}
	}
}
