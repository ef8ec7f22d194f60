/*
 * Shows a borderless pop-up list of code completion suggestions next to the caret of a Visual
 * Studio text view, with a toolbar of sort and filter toggles. ShowSession creates a
 * CompletionSession, which joins the view's command chain, runs the search, measures items and
 * places the window. The form passes keystrokes and characters to that session and rebuilds the
 * list through RefreshList after each change. Function keys F1 to F12 toggle the toolbar buttons
 * bound to them, including per-kind filter buttons built from the search's flag mask. A background
 * thread waits for the selection to settle before fetching a description tooltip and posting it
 * back to the UI thread, and hiding the form saves preferences and disposes the session.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using GalleRio.CppEngine;

class SmartSuggestionListForm : CompletionFormBase
{
#region Quick help for the members
	/// <summary>
	/// Guards quik, ttPing and ttTime, which ttPingFunc on the UI thread and ttThread on the
	/// background thread both touch.
	/// </summary>
	object ttLock = new object();
	/// <summary>
	/// The running tooltip thread, or null when none runs; the thread clears it itself under ttLock
	/// just before it exits.
	/// </summary>
	Thread quik;
	/// <summary>
	/// Set by every selection change; ttThread clears it and runs another pass when it finds it
	/// set, so a change that arrives mid-pass is not lost.
	/// </summary>
	bool ttPing = false;
	/// <summary>
	/// Time of the latest selection change; the tooltip is fetched only once the configured delay
	/// has passed since this moment.
	/// </summary>
	DateTime ttTime;
	/// <summary>
	/// Background loop for the description tooltip. One pass reads the selected item on the UI
	/// thread and hides the old tip, sleeps until the selection has been stable for the configured
	/// delay, fetches the tooltip off the UI thread and posts ttShowTip. Errors in a pass are
	/// swallowed so the thread always reaches the exit check.
	/// </summary>
	void ttThread()
	{
		while (true)
		{
			try
			{
				CompletionSession session = Help;
				if (session != null)
				{
					int p = -1;
					// Invoke blocks until the delegate has run, so p holds the original item
					// index, or -1, before the wait below starts.
					Invoke(new ThreadStart(delegate
					{
						try
						{
							int selected = mylist.SelectedIndex;
							if (selected == -1)
								p = -1;
							else
								p = session.MapToOriginalIndex(selected);
							ttq.HideTip();
						}
						catch
						{
						}
					}));
					// Re-checked in a loop because further pings move ttTime forward. Example: a
					// delay of 500 ms and a ping 200 ms ago give delta 200 and a 300 ms sleep; a
					// negative delta, from a clock change, ends the wait at once. Stops early when
					// the session closes.
					while (Help != null)
					{
						int delta = (int)(DateTime.Now - ttTime).TotalMilliseconds;
						int thrs = serv.Settings.CodeCompletion.SuggestionTooltipDelay;
						if (delta < 0 || delta >= thrs) break;
						Thread.Sleep(thrs - delta);
					}

					if (p != -1)
					{
						// Fetched here rather than on the UI thread; the result is cached per item
						// by the session.
						CompletionSession.CachedTooltip tip = session.GetCachedTooltip(p, true);
						BeginInvoke(new ThreadStart(delegate
						{
							ttShowTip(p, tip);
						}));
					}
				}
			}
			catch 
			{
			}
			// Checking ttPing and clearing quik under the same lock as ttPingFunc means a ping
			// either sees a live thread that will loop again, or finds quik null and starts a new
			// one.
			lock (ttLock)
			{
				if (ttPing)
				{
					ttPing = false;
					continue;
				}
				quik = null;
			}
			break;
		}
	}

	/// <summary>
	/// Handler for the list's SelectionChanged, also called from OnShown. Records the time and
	/// raises ttPing, starting the worker thread only when none is running.
	/// </summary>
	void ttPingFunc(object sender, EventArgs e)
	{
		lock (ttLock)
		{
			ttTime = DateTime.Now;
			if (quik == null)
			{
				quik = new Thread(new ThreadStart(this.ttThread));
				quik.Start();
			}
			ttPing = true;
		}
	}

	/// <summary>
	/// Runs on the UI thread. The tip is dropped when the selection has moved since the worker read
	/// it, or when the session has ended, since the mapped index then no longer equals nw. An empty
	/// summary hides any shown tip; otherwise the tip sits one pixel right of the form, level with
	/// the selected row, and gets a title, footer and link only when both title and footer are
	/// present.
	/// </summary>
	void ttShowTip(int nw, CompletionSession.CachedTooltip c)
	{
		try
		{
			if (mylist.SelectedIndex == -1 || nw != (Help?.MapToOriginalIndex(mylist.SelectedIndex) ?? -1)) return;
			if (string.IsNullOrEmpty(c.Summary))
				ttq.HideTip();
			else
			{
				Point n = new Point(Right + 1, Top + mylist.GetSelectedOffset());
				if (c.Title == null || c.Footer == null)
					ttq.ShowTip(n, Left, c.Summary, null, null, null);
				else
					ttq.ShowTip(n, Left, c.Summary, c.Title, c.Footer, c.LinkClicked);
			}
		}
		catch 
		{
		}
	}

#endregion
	/// <summary>
	/// Name of a window property set to 1 on the form's handle in OnHandleCreated.
	/// </summary>
	const string ScrollbarThemeMode = "VisualStudio.ScrollbarThemeMode";

	/// <summary>
	/// The live session, or null while hidden. Methods copy it to a local first, since
	/// OnVisibleChanged can set it to null and the worker thread reads it.
	/// </summary>
	CompletionSession Help = null;

	/// <summary>
	/// Number of fixed toolbar buttons bound to function keys; dynamic filter buttons take the
	/// slots after them.
	/// </summary>
	private readonly int NumCommonButtons;

	/// <summary>
	/// False forces RefreshList to rebuild the dynamic filter buttons; each ShowSession resets it.
	/// </summary>
	bool DynamicFiltersCreated;
	/// <summary>
	/// Flag mask the current dynamic buttons were built for; a different mask from the search
	/// triggers a rebuild.
	/// </summary>
	int LastFilterMask;
	/// <summary>
	/// Last width computed by UpdateLocation, reapplied in OnShown.
	/// </summary>
	int PrevMask;

	private readonly CppLanguageService.CppLanguageServiceObject serv;

	/// <summary>
	/// Slot i holds the button toggled by function key F(i+1), or null.
	/// </summary>
	private ToolStripButton[] combtn = new ToolStripButton[KeyboardButtonCount];
	private TooltipController caretTooltip = new TooltipController();

	private IContainer components;
	private SuggestionListControl mylist;
	private ToolStrip tsNormalCodeBar;
	private ToolStripButton tsbtnNonInheritedFirst;
	private ToolStripButton tsbtnCompatibleFirst;
	private ToolStripButton tsbtnFilter;
	private System.Windows.Forms.Timer timer1;
	private ToolStripButton tbtnInacces;
	private ToolStripButton tsbtnAsIType;
	private List<ToolStripButton> DynamicFilters = new List<ToolStripButton>();

	private DescriptionTooltipForm ttq;
	const int KeyboardButtonCount = 12;


	/// <summary>
	/// Converts the caret's line and column to a client point of the view window, then to screen
	/// coordinates. Throws when either view call returns a failing HRESULT.
	/// </summary>
	public static System.Drawing.Point GetCaretScreenPoint(Microsoft.VisualStudio.TextManager.Interop.IVsTextView vtv)
	{
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vtv.GetCaretPos(out var l_Line, out var l_Col));
		Microsoft.VisualStudio.OLE.Interop.POINT[] l_Points = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vtv.GetPointOfLineColumn(l_Line, l_Col, l_Points));
		IntPtr l_hViewWnd = vtv.GetWindowHandle();

		System.Drawing.Point l_Point = new System.Drawing.Point(l_Points[0].x, l_Points[0].y);
		ClientToScreen(l_hViewWnd, ref l_Point);
		return l_Point;
	}

	[System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "ClientToScreen")]
	public static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point point);

	[DllImport("User32", CharSet = CharSet.Unicode)]
	extern static IntPtr SetProp(IntPtr hWnd, string lpString, IntPtr hData);


#region Contructors

	/// <summary>
	/// Binds a button to function key F(id+1) and appends the key to its tooltip text; ids outside
	/// 0 to 11 are ignored and leave the text as is. The Disposed handler clears the slot only if
	/// it still holds this button, because a rebuilt dynamic button may already own the same slot.
	/// </summary>
	void RegisterFunctionKey(int id, ToolStripButton btn)
	{
		if (id < 0 || id >= combtn.Length)
			return;
		combtn[id] = btn;
		btn.Text += " (F" + (id + 1).ToString() + ")";
		btn.Disposed += delegate { if (combtn[id] == btn) combtn[id] = null; };
	}


	public SmartSuggestionListForm(CppLanguageService.CppLanguageServiceObject _serv)
	{
		InitializeComponent();
		serv = _serv;
		ttq = new DescriptionTooltipForm();
		// The four fixed buttons get F1 to F4, so NumCommonButtons is 4 and the first dynamic
		// filter button gets F5.
		int nbtn = 0;
		RegisterFunctionKey(nbtn++, tsbtnNonInheritedFirst);
		RegisterFunctionKey(nbtn++, tsbtnCompatibleFirst);
		RegisterFunctionKey(nbtn++, tsbtnFilter);
		RegisterFunctionKey(nbtn++, tbtnInacces);
		NumCommonButtons = nbtn;
	}

#endregion

	/// <summary>
	/// Empty colors and a null font keep the current look; the font is also copied to the
	/// description tooltip.
	/// </summary>
	public void ApplyVisualSettings(CodeCompletionVisualSettings settings)
	{
		if (settings.Font != null)
		{
			this.Font = settings.Font;
			ttq.Font = settings.Font;
		}
		if (settings.SelectedTextBackground != Color.Empty)
			mylist.SelectionColor = settings.SelectedTextBackground;
		if (settings.SelectedTextColor != Color.Empty)
			mylist.SelectedTextColor = settings.SelectedTextColor;
		if (settings.ListColor != Color.Empty)
			this.BackColor = tsNormalCodeBar.BackColor = settings.ListColor;
		if (settings.ListTextColor != Color.Empty)
			this.ForeColor = settings.ListTextColor;
		if (settings.ToolTipColor != Color.Empty)
			ttq.BackColor = settings.ToolTipColor;
		if (settings.ToolTipText != Color.Empty)
			ttq.ForeColor = settings.ToolTipText;
		if (settings.ToolTipFrame != Color.Empty)
			ttq.borderColor = settings.ToolTipFrame;
		if (settings.HyperlinkColor != Color.Empty)
			ttq.linkColor = settings.HyperlinkColor;
	}

	/// <summary>
	/// Starts a new session and shows the form; the session registers itself as a command filter on
	/// the view in its constructor. If the handle does not exist yet, the list is filled by
	/// OnHandleCreated during Show instead of here.
	/// </summary>
	public CppLanguageService.CommitResult ShowSession(IVsTextView view, IVsCompletionSet completionSet, Point position, int offsetY, CompletionListBase list, ImageList images, CompletionListBase.SearchResult initialResult, int startLine, int startColumn)
	{
		// The F1 button's text is replaced wholesale here, so the key suffix is written into both
		// strings.
		if (list is CppCompletionSet && (list as CppCompletionSet).UseUnderscoreRules)
			tsbtnNonInheritedFirst.Text = "Show local variables first (F1)";
		else
			tsbtnNonInheritedFirst.Text = "Show non-inherited members first (F1)";

		CompletionSession session = Help = new CompletionSession(view, completionSet, position, offsetY, list, images, initialResult, startLine, startColumn);
		DynamicFiltersCreated = false;
		if (IsHandleCreated)
			RefreshList();
		Show();
		return session;
	}

#region Properties exposing the state of the helper UI elements

	public bool ShowNonInheritedFirst
	{
		get
		{
			return tsbtnNonInheritedFirst.Checked;
		}
		set
		{
			tsbtnNonInheritedFirst.Checked = value;
		}
	}

	public bool ShowCompatibleFirst
	{
		get
		{
			return tsbtnCompatibleFirst.Checked;
		}
		set
		{
			tsbtnCompatibleFirst.Checked = value;
		}
	}

	public bool FilterEnabled
	{
		get
		{
			return tsbtnFilter.Checked;
		}
		set
		{
			tsbtnFilter.Checked = value;
		}
	}

	public bool ShowInaccessible
	{
		get
		{
			return tbtnInacces.Checked;
		}
		set
		{
			tbtnInacces.Checked = value;
		}
	}

#endregion

	/// <summary>
	/// Assumes every toolbar button has the filter button's width; dynamic buttons are given that
	/// size when created. Example: five fixed buttons of 23 pixels give 115.
	/// </summary>
	int ButtonBarWidth
	{
		get
		{
			return tsNormalCodeBar.Items.Count * tsbtnFilter.Width;
		}
	}

#region Support functions

	/// <summary>
	/// Moves and resizes the form to the bounds the session computes, touching each property only
	/// when it differs, then moves the description tooltip to the new edges.
	/// </summary>
	void UpdateLocation()
	{
		CompletionSession Help = this.Help;
		if (Help == null)
			return;

		// A handle is needed before bounds are measured and applied.
		if (!IsHandleCreated)
			CreateHandle();

		Rectangle rc = Help.ComputeBounds(DisplayRectangle, mylist, ButtonBarWidth, tsNormalCodeBar.Height);
		if (Left != rc.X)
			Left = rc.X;
		if (Top != rc.Y)
			Top = rc.Y;
		if (Width != rc.Width || PrevMask != rc.Width)
			Width = PrevMask = rc.Width;
		if (Height != rc.Height)
			Height = rc.Height;
		ttq.LayoutAndShow(Left, Right, ttq.Top, false);
	}
	/// <summary>
	/// Rebuilds the list from the text between the session anchor and the caret, with options taken
	/// from the toolbar buttons. Returns that filter text, or an empty string when no session is
	/// live.
	/// </summary>
	string RefreshList()
	{
		CompletionSession Help = this.Help;
		if (Help == null)
			return "";
		string text = Help.GetFilterText();
			
		CompletionListBase.SearchResult.SearchOptions query = new CompletionListBase.SearchResult.SearchOptions(text, tsbtnFilter.Checked, !tbtnInacces.Checked, tsbtnNonInheritedFirst.Checked, tsbtnCompatibleFirst.Checked, GetDynamicFilterFlags());
		bool NewCompletionList;
		int uFlags;
		int selectedIndex;
		bool softSelection;

		Help.RefreshFilter(query, DynamicFiltersCreated, out NewCompletionList, out uFlags, out selectedIndex, out softSelection);

		// Rebuilt when the search reports a different set of item kinds, or on the first refresh
		// of a session. Example: a mask of 0b101 yields buttons for kinds 0 and 2, bound to F5 and
		// F6.
		if (uFlags != LastFilterMask || !DynamicFiltersCreated)
		{
			foreach (ToolStripButton btn in DynamicFilters)
				btn.Dispose();
			DynamicFilters.Clear();
			int nCustomFilterCounter = 0;
			int limit = Help.FilterFlagCount;
			for (int i = 0; i < limit; i++)
				if ((uFlags & (1 << i)) != 0)
				{
					int l_nIconIndex;
					string l_Name;
					Char l_KeyboardShortcut;
					CppCompletionSet.GetKindDetails(i, out l_nIconIndex, out l_Name, out l_KeyboardShortcut);

					// An icon index of -1 gives a button without an image.
					ToolStripButton btn = new ToolStripButton(l_nIconIndex == -1 ? null : Help.Images.Images[l_nIconIndex]);
					btn.Text = "Show " + l_Name;
					btn.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
					btn.CheckOnClick = true;
					btn.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
					btn.Size = tsbtnFilter.Size;
					btn.Tag = i;
					// Checked is set before CheckedChanged is subscribed, so building the button
					// does not trigger a refresh.
					if ((Help.FilterFlags & (1 << i)) != 0)
						btn.Checked = true;
					RegisterFunctionKey(NumCommonButtons+nCustomFilterCounter++, btn);
					btn.CheckedChanged += DynamicFilter_CheckedChanged;
					tsNormalCodeBar.Items.Add(btn);
					DynamicFilters.Add(btn);
				}
			LastFilterMask = uFlags;
			
			// New buttons change the bar width, so layout is forced as if the list had changed.
			NewCompletionList = true;
			DynamicFiltersCreated = true;
		}


		if (NewCompletionList)
		{
			UpdateLocation();
			OnResize(null);
		}
		

		mylist.SetSelectedIndex(selectedIndex, softSelection);

		ShowCaretTooltip();

		return text;
	}

	/// <summary>
	/// Clips the window region to cut out the toolbar row to the right of the buttons. Example:
	/// width 400 and a bar of 115 pixels removes the strip from x 115 to 400 at the toolbar's
	/// height.
	/// </summary>
	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		if (IsHandleCreated)
		{
			int b = ButtonBarWidth;
			ToolStrip ts = this.tsNormalCodeBar;
			Region X = new Region(new Rectangle(0, 0, Width, Height));
			X.Exclude(new Rectangle(b, ts.Top, Width - b, ts.Height));
			Region = X;
		}
	}

	/// <summary>
	/// Reapplies the last computed width, syncs the type-ahead button with the settings, focuses
	/// the list and pings the tooltip worker so the initial selection gets its description.
	/// </summary>
	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		Width = PrevMask;
		tsbtnAsIType.Checked = serv.Settings.CodeCompletion.SuggestNamesWhileTyping;
		mylist.Focus();
		ttPingFunc(null, null);
		ShowCaretTooltip();
	}

	/// <summary>
	/// Marks the caret position with a window one line high; does nothing once OnClosed has
	/// disposed it or when no session is live.
	/// </summary>
	private void ShowCaretTooltip()
	{
		CompletionSession Help = this.Help;
		if (caretTooltip == null || Help == null)
			return;
		Point d = GetCaretScreenPoint(Help.TextView);
		caretTooltip.Show(d.X, d.Y, Help.LineHeight);
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		SetProp(Handle, ScrollbarThemeMode, new IntPtr(1));
		// Fills the list for a session started before the handle existed.
		RefreshList();
	}

	/// <summary>
	/// Every character is consumed. A character the session handles as a commit hides the form,
	/// which ends the session through OnVisibleChanged; a new-line commit then sends a synthesized
	/// return to the editor through the local session reference. Any other character is typed into
	/// the editor by the session and the list is refreshed.
	/// </summary>
	protected override bool ProcessDialogChar(char c)
	{
		CompletionSession Help = this.Help;
		if (Help == null)
			return true;

		bool Handled;
		bool DoCommit;
		Help.HandleCommitChar(c, mylist.SelectedIndex, mylist.IsFocusOnly, out Handled, out DoCommit);
		
		if (Handled)
		{
			base.Hide();
			if (DoCommit)
				Help.HandleSynthesizedChar('\n', ref Handled);
		}
		else
			RefreshList();

		return true;
	}

	protected override bool ProcessDialogKey(Keys k)
	{
		// F1 to F12 toggle the button bound to that slot, whose CheckedChanged handler refreshes
		// the list; keys without a bound button are still consumed.
		if (k >= Keys.F1 && k <= Keys.F12)
		{
			int nBtn = k-Keys.F1;
			if (nBtn < combtn.Length)
			{
				ToolStripButton sbtn = combtn[nBtn];
				if (sbtn != null)
					sbtn.Checked = !sbtn.Checked;
			}
			return true;
		}

		CompletionSession Help = this.Help;
		if (Help == null)
			return true;

		bool NewCompletionList;
		bool hide;
		bool showToolTip;
		Help.HandleKey(k, out NewCompletionList, out hide, out showToolTip);

		if (hide)
			base.Hide();
		else if (showToolTip)
			ShowCaretTooltip();

		// Returning false for keys the session did not forward, such as Up or Down, leaves them to
		// normal key handling by the list.
		return NewCompletionList;
	}

	
	/// <summary>
	/// Losing activation closes the list the same way Escape does.
	/// </summary>
	protected override void OnDeactivate(EventArgs e)
	{
		base.OnDeactivate(e);
		base.Hide();
	}

	/// <summary>
	/// Nulls the tooltips after disposing them, which ShowCaretTooltip checks for.
	/// </summary>
	protected override void OnClosed(EventArgs e)
	{
		if (caretTooltip != null)
		{
			caretTooltip.Dispose();
			caretTooltip = null;
		}
		if (ttq != null)
		{
			ttq.Dispose();
			ttq = null;
		}
		base.OnClosed(e);
	}

	/// <summary>
	/// Builds the enabled-kinds mask from the dynamic buttons. With no button checked it returns
	/// -1, enabling all kinds; otherwise all bits are set except those of unchecked buttons.
	/// Example: buttons for bits 0, 2 and 3 with only bit 2 unchecked give ~4, so kinds without a
	/// button stay enabled.
	/// </summary>
	int GetDynamicFilterFlags()
	{
		int Flags=0, ResetMask=0;
		foreach (ToolStripButton btn in DynamicFilters)
			if (btn.Tag is int)
			{
				int pos = 1 << (int)btn.Tag;
				if (btn.Checked)
					Flags |= pos;
				else
					ResetMask |= pos;
			}
		if (Flags == 0)
			return -1;

		return ~ResetMask;
	}

	/// <summary>
	/// Mirrors the button into the session's FilterFlags, which go back to the completion list when
	/// the session closes. Returning inside the try skips the refresh when no session is live.
	/// </summary>
	private void DynamicFilter_CheckedChanged(object sender, EventArgs e)
	{
		try
		{
			CompletionSession Help = this.Help;
			if (Help == null)
				return;
			int bit = 1 << (int)(sender as ToolStripButton).Tag;
			if ((sender as ToolStripButton).Checked)
				Help.FilterFlags |= bit;
			else
				Help.FilterFlags &= ~bit;
		}
		catch
		{
		}
		RefreshList();
	}

	/// <summary>
	/// The list is virtual and asks for each row by display index; the session maps it to the
	/// item's original index.
	/// </summary>
	private void mylist_ItemDataRequest(int displayIndex, ref int icon, ref string text, ref bool isNonInherited, ref Image image)
	{
		CompletionSession Help = this.Help;
		if (Help != null)
			Help.FillItemDetails(displayIndex, ref icon, ref text, ref isNonInherited, ref image);
	}

	/// <summary>
	/// A double click commits like Enter.
	/// </summary>
	private void mylist_DoubleClick(object sender, EventArgs e)
	{
		ProcessDialogChar('\r');
	}

	/// <summary>
	/// The check skips the events raised while InitializeComponent sets the initial states.
	/// </summary>
	private void Option_CheckedChanged(object sender, EventArgs e)
	{
		if (IsHandleCreated)
			RefreshList();
	}

	/// <summary>
	/// Hiding clears Help before closing the session so the worker thread and event handlers stop
	/// using it; preferences from the toolbar are saved and the session disposed. Showing only logs
	/// latency.
	/// </summary>
	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);
		CompletionSession session = Help;
		if (!Visible)
		{
			Help = null;
			session?.SavePreferencesAndClose(ShowNonInheritedFirst, ShowCompatibleFirst, FilterEnabled, ShowInaccessible);
			caretTooltip.Hide();
			ttq.HideTip();
			return;
		}
		session?.LogLatency();
	}

	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams cp = base.CreateParams;
			cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
			return cp;
		}
	}

	/// <summary>
	/// This button has no CheckOnClick, so it toggles itself and stores the new state in the
	/// settings at once.
	/// </summary>
	private void tsbtnAsIType_Click(object sender, EventArgs e)
	{
		serv.Settings.CodeCompletion.SuggestNamesWhileTyping = tsbtnAsIType.Checked = !tsbtnAsIType.Checked;
		serv.Settings.Save();
	}
#endregion

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// Five buttons sit in a flow toolbar docked under the list, with the filter button starting
	/// checked; the list raises ItemDataRequest, SelectionChanged and DoubleClick into this form.
	/// </summary>
	private void InitializeComponent()
	{
		components = new Container();
		ComponentResourceManager resources = new ComponentResourceManager(typeof(SmartSuggestionListForm));
		tsNormalCodeBar = new ToolStrip();
		tsbtnAsIType = new ToolStripButton();
		tsbtnNonInheritedFirst = new ToolStripButton();
		tsbtnCompatibleFirst = new ToolStripButton();
		tsbtnFilter = new ToolStripButton();
		tbtnInacces = new ToolStripButton();
		timer1 = new System.Windows.Forms.Timer(components);
		mylist = new SuggestionListControl();
		tsNormalCodeBar.SuspendLayout();
		SuspendLayout();
		// 
		// tsNormalCodeBar
		// 
		tsNormalCodeBar.Dock = DockStyle.Bottom;
		tsNormalCodeBar.Items.AddRange(new ToolStripItem[] { tsbtnAsIType, tsbtnNonInheritedFirst, tsbtnCompatibleFirst, tsbtnFilter, tbtnInacces });
		tsNormalCodeBar.LayoutStyle = ToolStripLayoutStyle.Flow;
		tsNormalCodeBar.Location = new Point(0, 246);
		tsNormalCodeBar.Name = "tsNormalCodeBar";
		tsNormalCodeBar.RenderMode = ToolStripRenderMode.System;
		tsNormalCodeBar.Size = new Size(395, 23);
		tsNormalCodeBar.TabIndex = 1;
		tsNormalCodeBar.Text = "toolStrip1";
		// 
		// tsbtnSuggestAsYouType
		// 
		tsbtnAsIType.DisplayStyle = ToolStripItemDisplayStyle.Image;
		tsbtnAsIType.Image = (Image)resources.GetObject("tsbtnSuggestAsYouType.Image");
		tsbtnAsIType.ImageTransparentColor = Color.Magenta;
		tsbtnAsIType.Name = "tsbtnSuggestAsYouType";
		tsbtnAsIType.Size = new Size(23, 20);
		tsbtnAsIType.Text = "Suggest names as you type them";
		tsbtnAsIType.Click += new EventHandler(tsbtnAsIType_Click);
		// 
		// tsbtnNonInheritedFirst
		// 
		tsbtnNonInheritedFirst.CheckOnClick = true;
		tsbtnNonInheritedFirst.DisplayStyle = ToolStripItemDisplayStyle.Image;
		tsbtnNonInheritedFirst.Image = (Image)resources.GetObject("tsbtnNonInheritedFirst.Image");
		tsbtnNonInheritedFirst.ImageTransparentColor = Color.Magenta;
		tsbtnNonInheritedFirst.Name = "tsbtnNonInheritedFirst";
		tsbtnNonInheritedFirst.Size = new Size(23, 20);
		tsbtnNonInheritedFirst.Text = "Show non-inherited members first";
		tsbtnNonInheritedFirst.CheckedChanged += new EventHandler(Option_CheckedChanged);
		// 
		// tsbtnCompatibleFirst
		// 
		tsbtnCompatibleFirst.CheckOnClick = true;
		tsbtnCompatibleFirst.DisplayStyle = ToolStripItemDisplayStyle.Image;
		tsbtnCompatibleFirst.Image = (Image)resources.GetObject("tsbtnCompatibleFirst.Image");
		tsbtnCompatibleFirst.ImageTransparentColor = Color.Magenta;
		tsbtnCompatibleFirst.Name = "tsbtnCompatibleFirst";
		tsbtnCompatibleFirst.Size = new Size(23, 20);
		tsbtnCompatibleFirst.Text = "Show members with compatible types first";
		tsbtnCompatibleFirst.CheckedChanged += new EventHandler(Option_CheckedChanged);
		// 
		// tsbtnFilter
		// 
		tsbtnFilter.Checked = true;
		tsbtnFilter.CheckOnClick = true;
		tsbtnFilter.CheckState = CheckState.Checked;
		tsbtnFilter.DisplayStyle = ToolStripItemDisplayStyle.Image;
		tsbtnFilter.Image = (Image)resources.GetObject("tsbtnFilter.Image");
		tsbtnFilter.ImageTransparentColor = Color.Magenta;
		tsbtnFilter.Name = "tsbtnFilter";
		tsbtnFilter.Size = new Size(23, 20);
		tsbtnFilter.Text = "Filter suggestions based on typed text";
		tsbtnFilter.CheckedChanged += new EventHandler(Option_CheckedChanged);
		// 
		// tsbtnShowInaccessible
		// 
		tbtnInacces.CheckOnClick = true;
		tbtnInacces.DisplayStyle = ToolStripItemDisplayStyle.Image;
		tbtnInacces.Image = (Image)resources.GetObject("tsbtnShowInaccessible.Image");
		tbtnInacces.ImageTransparentColor = Color.Magenta;
		tbtnInacces.Name = "tsbtnShowInaccessible";
		tbtnInacces.Size = new Size(23, 20);
		tbtnInacces.Text = "Show inaccessible members";
		tbtnInacces.CheckedChanged += new EventHandler(Option_CheckedChanged);
		// 
		// suggestionListControl1
		// 
		mylist.Dock = DockStyle.Fill;
		mylist.Location = new Point(0, 0);
		mylist.Name = "suggestionListControl1";
		mylist.Size = new Size(395, 246);
		mylist.TabIndex = 0;
		mylist.TabStop = false;
		mylist.ItemDataRequest += new SuggestionListControl.ItemDataRequestHandler(mylist_ItemDataRequest);
		mylist.SelectionChanged += new EventHandler(ttPingFunc);
		mylist.DoubleClick += new EventHandler(mylist_DoubleClick);
		// 
		// SmartSuggestionListForm
		// 
		AutoScaleDimensions = new SizeF(6F, 13F);
		ClientSize = new Size(395, 269);
		Controls.Add(mylist);
		Controls.Add(tsNormalCodeBar);
		FormBorderStyle = FormBorderStyle.None;
		KeyPreview = true;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "SmartSuggestionListForm";
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		Text = "SmartSuggestionListForm";
		tsNormalCodeBar.ResumeLayout(false);
		tsNormalCodeBar.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	/// <summary>
	/// Wraps the window that marks the caret line while the list is open. Dispose can be called
	/// more than once.
	/// </summary>
	class TooltipController : IDisposable
	{
		PositionedWindow window;

		public TooltipController()
		{
			window = new PositionedWindow(1);
		}

		public void Show(int x, int y, int lineHeight)
		{
			window.Height = lineHeight;
			window.ShowAt(x, y, lineHeight);
		}

		public void Hide()
		{
			window.HideWindow();
		}

		public void Dispose()
		{
			if (window != null)
			{
				window.Dispose();
				window = null;
			}
		}
	}

	/// <summary>
	/// State of one open completion list. It joins the text view's command chain on construction
	/// and leaves it on Dispose; Exec and QueryStatus pass every command to the next target
	/// unchanged, and that target also receives the commands the session synthesizes for keys and
	/// characters. curr is the current search result and lastCCL the previous one, compared to
	/// detect list changes.
	/// </summary>
	class CompletionSession : CppLanguageService.CommitResult, IDisposable, Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget
	{
		public IVsTextView TextView
		{
			get
			{
				return m_TextView;
			}
		}

		IVsTextView m_TextView;
		CompletionListBase m_CompletionList;
		int m_StartLine;
		int m_StartColumn;
		IOleCommandTarget m_OriginalNextTarget;
		IVsCompletionSet m_VsCompSet;
		Point m_Position; // NOTE that m_Position is in screen coords
		ImageList m_ImageList;
		int m_OffsetY;
		/// <summary>
		/// Enabled item kinds for this session, copied from the completion list and written back by
		/// SavePreferencesAndClose.
		/// </summary>
		public int FilterFlags;
		bool CommitCompletionSetCalled;
		CompletionListBase.SearchResult curr;
		CompletionListBase.SearchResult lastCCL;
		/// <summary>
		/// Lists above this size have only their longest items measured.
		/// </summary>
		const int MaximumTextWidthMeasurements = 250;
		/// <summary>
		/// Divisor for the length a non-inherited item needs to be measured in a large list.
		/// </summary>
		const int MaximumHorizontalScrollLength = 5;
		/// <summary>
		/// Command id sent in the 2K command group for the Insert key.
		/// </summary>
		const uint InsertKeyCmdID = 1222;
		bool m_Disposed;

		public ImageList Images
		{
			get
			{
				return m_ImageList;
			}
		}

		public EngineLogger.ILogScope Logger
		{
			get
			{
				return m_CompletionList.Logger;
			}
		}

		/// <summary>
		/// Tooltips by original item index; locked because both the worker thread and the UI thread
		/// reach it.
		/// </summary>
		Dictionary<int, CachedTooltip> cache = new Dictionary<int, CachedTooltip>();

		public struct CachedTooltip
		{
			public string Summary;
			public string Title;
			public string Footer;
			public EventHandler LinkClicked;
			public bool IsNonInherited;
		}
		/// <summary>
		/// Groups item indices by text length so the longest can be taken without sorting. Bucket i
		/// holds length i, and bucket 1000 all lengths of 1000 or more; each bucket is a linked
		/// list with the newest entry first.
		/// </summary>
		class LengthBuckets
		{
			const int maxHintsToRemember = 1000;

			public void Add(int index, int length)
			{
				int i = Math.Min(length, maxHintsToRemember);
				mem[i] = new BucketEntry() { Length = length, Index = index, Next = mem[i] };
			}

			public class BucketEntry
			{
				public int Length;
				public int Index;
				public BucketEntry Next;
			}

			BucketEntry[] mem = new BucketEntry[1 + maxHintsToRemember];


			/// <summary>
			/// Walks buckets from the longest down and stops after len entries, except that the
			/// capped bucket is always yielded whole. Example: with len 250 and 300 entries of
			/// length 1000 or more, all 300 are returned plus the first entry of the next non-empty
			/// bucket. Bucket 0 is never returned.
			/// </summary>
			public IEnumerable<BucketEntry> TakeLongest(int len)
			{
				int k = 0;
				for (int p = maxHintsToRemember; p > 0; p--)
				{
					for (BucketEntry it = mem[p]; it != null; it = it.Next)
					{
						yield return it;
						if (++k >= len && p != maxHintsToRemember)
							yield break;
					}
				}
			}

		}


		/// <summary>
		/// The line and column passed as nEndLine and nEndCol become the anchor from which filter
		/// text is read up to the caret.
		/// </summary>
		public CompletionSession(IVsTextView View, IVsCompletionSet pcs, Point P, int nOffsetY, CompletionListBase Filter, ImageList il, CompletionListBase.SearchResult newList, int nEndLine, int nEndCol)
		{			
			m_StartLine = nEndLine;
			m_StartColumn = nEndCol;
			m_TextView = View;
			m_VsCompSet = pcs;
			m_CompletionList = Filter;
			m_ImageList = il;
			m_Position = P;
			curr = newList;
			m_OffsetY = nOffsetY;
			FilterFlags = m_CompletionList.FilterFlags;
			View.AddCommandFilter(this, out m_OriginalNextTarget);
		}

		/// <summary>
		/// Leaving the command chain is repeated on each call; the notify and Dismiss run once.
		/// OnCommitComplete is sent only when a commit took place and the set supports the extended
		/// interface.
		/// </summary>
		public void Dispose()
		{
			m_TextView.RemoveCommandFilter(this);
			if (!m_Disposed)
			{
				m_Disposed = true;
				if (CommitCompletionSetCalled)
				{
					if (m_VsCompSet is IVsCompletionSetEx ce)
						ce.OnCommitComplete();
				}
				m_VsCompSet.Dismiss();
			}
		}

		/// <summary>
		/// Maps a row of the filtered, sorted view to the item's index in the full list. Example:
		/// if curr.Items[2].Index is 17, row 2 maps to 17. Without a search result the index is
		/// returned as is, -1 always passes through, and any other out-of-range row throws.
		/// </summary>
		public int MapToOriginalIndex(int nDisplayIndex)
		{
			if (curr.Items == null || nDisplayIndex == -1) return nDisplayIndex;
			if (nDisplayIndex >= 0 && nDisplayIndex < curr.Items.Count)
				return curr.Items[nDisplayIndex].Index;
			throw new ArgumentException("Unexpected index " + nDisplayIndex + " for a sorted index collection of " + curr.Items.Count + " elements.");
		}

		/// <summary>
		/// Measures the widest and tallest item text; non-inherited items use the first font and
		/// inherited items the second. Each size is truncated plus one pixel and is at least 1.
		/// </summary>
		public Size ComputeMaxItemSize(Font m_ToDisplayDeclarationsFont, Font m_ToDisplaySourceDefinitionFont)
		{
			int count = m_CompletionList.Count;
			if (curr.Items != null)
				count = curr.Items.Count;

			int maxWidth = 1;
			int maxHeight = 1;

			using (m_CompletionList.Logger.BeginOperation("Computing maximum text length for {0} items", count))
			{
				// Large lists measure up to about 250 of the longest inherited items, then only
				// non-inherited items at least a fifth as long as the longest inherited one
				// checked. Example: a longest inherited length of 120 measures non-inherited items
				// of 24 characters or more.
				if (count > MaximumTextWidthMeasurements)
				{
					LengthBuckets nonInherited = new LengthBuckets();
					LengthBuckets inherited = new LengthBuckets();
					for (int i = 0; i < count; i++)
					{
						int index = MapToOriginalIndex(i);
						bool x = !m_CompletionList.IsInherited(index);
						int length = m_CompletionList.GetItemLength(index);
						if (x) nonInherited.Add(index, length);
						else inherited.Add(index, length);
					}

					m_CompletionList.Logger.Log("Computing completion view width based on ~{0} longest items", MaximumTextWidthMeasurements);
					var widestIndex = -1;
					int checkedCount = 0;
					using (var graphics = Graphics.FromHwnd(m_TextView.GetWindowHandle()))
					{
						int maxHFreqToCheck = 0;
						foreach (var entry in inherited.TakeLongest(MaximumTextWidthMeasurements))
						{
							int cand = entry.Index;
							maxHFreqToCheck = Math.Max(maxHFreqToCheck, entry.Length);

							string s = m_CompletionList.GetDescription(cand);
							var size = graphics.MeasureString(s, m_ToDisplaySourceDefinitionFont, new PointF(0, 0), StringFormat.GenericTypographic);
							int width = (int)size.Width+1;
							if (width > maxWidth)
							{
								maxWidth = width;
								widestIndex = cand;
							}

							maxHeight = Math.Max((int)size.Height+1, maxHeight);
							checkedCount++;
						}
						foreach (var entry in nonInherited.TakeLongest(MaximumTextWidthMeasurements))
						{
							if (entry.Length >= maxHFreqToCheck / MaximumHorizontalScrollLength)
							{
								int cand = entry.Index;
								string s = m_CompletionList.GetDescription(cand);
								var size = graphics.MeasureString(s, m_ToDisplayDeclarationsFont, new PointF(0, 0), StringFormat.GenericTypographic);
								int width = (int)size.Width + 1;
								if (width > maxWidth)
								{
									maxWidth = width;
									widestIndex = cand;
								}
								maxHeight = Math.Max((int)size.Height+1, maxHeight);
								checkedCount++;
							}
						}
					}

					if (widestIndex != -1 && m_CompletionList.Logger.IsEnabled)
						m_CompletionList.Logger.Log("The most wide completion string: {0} ({1}x{2} pixels) based on checking {3} items", m_CompletionList.GetDescription(widestIndex), maxWidth, maxHeight, checkedCount);
				}
				else
				{
					using (var graphics = Graphics.FromHwnd(m_TextView.GetWindowHandle()))
					{
						for (int i = 0; i < count; i++)
						{
							int index = MapToOriginalIndex(i);
							string s = m_CompletionList.GetDescription(index);
							bool isNonInherited = !m_CompletionList.IsInherited(index);
							var size = graphics.MeasureString(s, isNonInherited ? m_ToDisplayDeclarationsFont : m_ToDisplaySourceDefinitionFont, new PointF(0, 0), StringFormat.GenericTypographic);
							maxWidth = Math.Max((int)size.Width+1, maxWidth);
							maxHeight = Math.Max((int)size.Height+1, maxHeight);
						}
					}
				}
				return new Size(maxWidth, maxHeight);
			}
		}

		/// <summary>
		/// Forwards unchanged; guidSource is copied because the next target takes it by reference.
		/// </summary>
		public int Exec(ref Guid guidSource, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			Guid guid = guidSource;
			return m_OriginalNextTarget.Exec(ref guid, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

		public int QueryStatus(ref Guid guidSource, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			Guid guid = guidSource;
			return m_OriginalNextTarget.QueryStatus(ref guid, cCmds, prgCmds, pCmdText);
		}

		/// <summary>
		/// Returns the form bounds in screen coordinates: the list size for the current item count,
		/// widened to the button bar and framed by borders, plus the toolbar height. When a screen
		/// lookup throws, X and Y stay as passed in aL.
		/// </summary>
		public Rectangle ComputeBounds(Rectangle aL, SuggestionListControl m_SuggestionsList, int buttonBarWidth, int toolbarHeight)
		{
			Size so3 = ComputeMaxItemSize(m_SuggestionsList.BoldFont, m_SuggestionsList.Font);
			Size worstitem = m_SuggestionsList.ComputeSize(so3, curr.Items == null ? m_CompletionList.Count : curr.Items.Count, 10, m_ImageList);
			Size total = new Size(Math.Max(worstitem.Width, buttonBarWidth)+SystemInformation.BorderSize.Width*2, worstitem.Height+SystemInformation.BorderSize.Height*2);
			total.Height += toolbarHeight;

			// Fix the location for multiple monitors
			try
			{
				Screen screen = Screen.FromPoint(m_Position);
				if (screen != null)
				{
					// When the list placed below the anchor plus the vertical offset would pass the
					// bottom of the working area, it goes above the anchor point; otherwise it goes
					// below.
					if (m_Position.Y + m_OffsetY + total.Height > screen.WorkingArea.Bottom)
						aL.Y = m_Position.Y - total.Height;
					else
						aL.Y = m_Position.Y + m_OffsetY;

					// The list starts one icon width plus a border left of the anchor, clamped to
					// the working area.
					int afterX = m_Position.X - m_ImageList.ImageSize.Width - SystemInformation.BorderSize.Width;
					if (afterX < screen.WorkingArea.Left)
						afterX = screen.WorkingArea.Left;
					// At most two corrections: a list starting in the right half slides left to
					// fit, otherwise it is narrowed to end at the right edge. Example: a 0 to 1920
					// area, start 1700 and width 400 moves to 1520; start 500 and width 1600
					// shrinks to 1420.
					int pass = 0;
					while (afterX + total.Width > screen.WorkingArea.Right && pass++ < 2)
					{
						if (afterX >= (screen.WorkingArea.Left + screen.WorkingArea.Right) / 2)
							afterX = Math.Max(screen.WorkingArea.Left, screen.WorkingArea.Right - total.Width);
						else
							total.Width = screen.WorkingArea.Right - afterX;
					}
					aL.X = afterX;
				}
			}
			catch
			{
			}
			aL.Width = total.Width;
			aL.Height = total.Height;
			return aL;
		}


		/// <summary>
		/// Sends a character to the editor as if typed. Backspace and delete both send a backspace
		/// command and set hide once the caret leaves the anchor line, moves before the anchor
		/// column or cannot be read. Return and line feed send a return command, then, like any
		/// other control character, reach the warning and are not typed. Printable characters go in
		/// a native VARIANT to the type-char command.
		/// </summary>
		public void HandleSynthesizedChar(char c, ref bool hide)
		{
			Guid cmdGroup = VsMenus.guidStandardCommandSet2K;
			switch (c)
			{
			case '\b': // Backspace
			case '\x7f': // Delete
				m_OriginalNextTarget.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
				int line, column;
				if (Microsoft.VisualStudio.ErrorHandler.Failed(m_TextView.GetCaretPos(out line, out column)) || line != m_StartLine || column < m_StartColumn) {
					hide = true;
				}
				return;
			case '\n':
			case '\r':
				m_OriginalNextTarget.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero);
				break;
			}
			if (c < ' ')
			{
				m_CompletionList.Logger.LogWarning("Ignoring invalid synthesized char :0x{0:x}", (int)c);
				return;
			}
			using (NativeVariantBuffer buffer = new NativeVariantBuffer())
			{
				m_CompletionList.Logger.Log("Synthesized char event: {0} (0x{1:x})", c, (int)c);
				Marshal.GetNativeVariantForObject<char>(c, buffer.Handle);
				m_OriginalNextTarget.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, buffer.Handle, IntPtr.Zero);
			}
		}



		/// <summary>
		/// Maps navigation keys to editor commands; Shift and Control pick the variant and Alt is
		/// dropped. Escape only hides; Delete, Insert, Left, Right, and Home or End with Shift or
		/// Control send a command and hide. Control+Z undoes and Control+Shift+Z redoes, keeping
		/// the list only while the caret stays on the anchor line at or after its column. Other
		/// keys set no flag.
		/// </summary>
		public void HandleKey(Keys k, out bool newList, out bool hide, out bool showTooltip)
		{
			hide = false;
			newList = false;
			showTooltip = false;
			VSConstants.VSStd2KCmdID cmd;
			bool shift = (k & Keys.Shift) != 0;
			bool control = (k & Keys.Control) != 0;
			k &= ~(Keys.Shift | Keys.Control | Keys.Alt);
			Guid cmdGroup;
			switch (k)
			{
			case Keys.Escape:
				hide = true;
				newList = false;
				return;
			case Keys.Delete:
				cmd = VSConstants.VSStd2KCmdID.DELETE;
				hide = true;
				break;
			case Keys.Insert:
				cmd = (VSConstants.VSStd2KCmdID)InsertKeyCmdID;
				hide = true;
				break;
			case Keys.Z:
				if (control)
				{
					newList = true;
					Guid cmdGroup97 = VsMenus.guidStandardCommandSet97;
					m_OriginalNextTarget.Exec(ref cmdGroup97, (uint)(shift ? VSConstants.VSStd97CmdID.Redo : VSConstants.VSStd97CmdID.Undo), 0, IntPtr.Zero, IntPtr.Zero);
					int l1, l2;
					if (Microsoft.VisualStudio.ErrorHandler.Failed(m_TextView.GetCaretPos(out l1, out l2)) || l1 != m_StartLine || l2 < m_StartColumn)
					{
						hide = true;
						return;
					}
					showTooltip = true;
				}
				return;

			case Keys.Left:
				if (!shift && !control) cmd = VSConstants.VSStd2KCmdID.LEFT;
				else if (!shift && control) cmd = VSConstants.VSStd2KCmdID.WORDPREV;
				else if (shift && !control) cmd = VSConstants.VSStd2KCmdID.LEFT_EXT;
				else cmd = VSConstants.VSStd2KCmdID.WORDPREV_EXT;
				hide = true;
				break;
			case Keys.Right:
				if (!shift && !control) cmd = VSConstants.VSStd2KCmdID.RIGHT;
				else if (!shift && control) cmd = VSConstants.VSStd2KCmdID.WORDNEXT;
				else if (shift && !control) cmd = VSConstants.VSStd2KCmdID.RIGHT_EXT;
				else cmd = VSConstants.VSStd2KCmdID.WORDNEXT_EXT;
				hide = true;
				break;
			case Keys.Home:
				if (!control && shift) cmd = VSConstants.VSStd2KCmdID.BOL_EXT;
				else if (control && shift) cmd = VSConstants.VSStd2KCmdID.HOME_EXT;
				else if (control && !shift) cmd = VSConstants.VSStd2KCmdID.HOME;
				else
					return;
				hide = true;
				break;
			case Keys.End:
				if (!control && shift) cmd = VSConstants.VSStd2KCmdID.EOL_EXT;
				else if (control && shift) cmd = VSConstants.VSStd2KCmdID.END_EXT;
				else if (control && !shift) cmd = VSConstants.VSStd2KCmdID.END;
				else
					return;
				hide = true;
				break;
			default:
				return;
			}

			newList = true;
			cmdGroup = VsMenus.guidStandardCommandSet2K;
			m_OriginalNextTarget.Exec(ref cmdGroup, (uint)cmd, 0, IntPtr.Zero, IntPtr.Zero);
		}

		/// <summary>
		/// Returns the text typed since the anchor, or an empty string when the caret is exactly on
		/// it. Throws on a failing HRESULT.
		/// </summary>
		public string GetFilterText()
		{
			int line, column;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_TextView.GetCaretPos(out line, out column));
			if (line == m_StartLine && column == m_StartColumn)
				return "";
			string tstr;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_TextView.GetTextStream(m_StartLine, m_StartColumn, line, column, out tstr));
			m_CompletionList.Logger.Info2(string.Format("Updated filter for ({0},{1})-({2},{3}): '{4}' ({5} characters)", m_StartLine, m_StartColumn, line, column, tstr, tstr?.Length));
			return tstr;
		}

		/// <summary>
		/// Reruns the search only when there is no result yet or its options differ from the query,
		/// then reports whether the visible items differ from the previous call. On the first
		/// refresh the session's FilterFlags replace the buttons' mask, and a zero mask becomes -1,
		/// enabling all kinds. The main item is selected softly unless the typed text is its
		/// prefix; -1 is reported when it is out of range.
		/// </summary>
		public void RefreshFilter(CompletionListBase.SearchResult.SearchOptions query, bool filtersCreated, out bool NewCompletionList, out int uFlags, out int selectedIndex, out bool softSelection)
		{
			GetFilterText();
			if (!filtersCreated)
				query.EnabledFlags = FilterFlags;

			if (query.EnabledFlags == 0) query.EnabledFlags = -1;

			if (curr.Items == null || !curr.Options.Equals(query))
				curr = m_CompletionList.Search(query);

			NewCompletionList = false;
			if (curr.Items == null || lastCCL.Items == null || curr.Items.Count != lastCCL.Items.Count)
				NewCompletionList = true;
			else
			{
				for (int i = 0; i < curr.Items.Count; i++)
					if (!lastCCL.Items[i].Equals(curr.Items[i]))
					{
						NewCompletionList = true;
						break;
					}
			}

			uFlags = curr.FlagMask;
			lastCCL = curr;

			if (curr.Items == null || curr.MainIndex < 0 || curr.MainIndex >= curr.Items.Count)
			{
				selectedIndex = -1;
				softSelection = false;
			}
			else
			{
				selectedIndex = curr.MainIndex;
				softSelection = !curr.IsTypedPrefix;
			}
		}

		public int FilterFlagCount
		{
			get
			{
				return m_CompletionList.FilterFlagCount;
			}
		}

		/// <summary>
		/// hintIsOverload receives whether the item is non-inherited.
		/// </summary>
		public void FillItemDetails(int hintDisplayIndex, ref int hintIcon, ref string hintText, ref bool hintIsOverload, ref Image hintImage)
		{
			int trueHint = MapToOriginalIndex(hintDisplayIndex);
			hintText = m_CompletionList.GetDescription(trueHint);
			hintIcon = m_CompletionList.GetImageIndex(trueHint);
			hintIsOverload = !m_CompletionList.IsInherited(trueHint);
			hintImage = m_CompletionList.GetItemImage(trueHint);
		}


		/// <summary>
		/// Reuses a cached tooltip only if it was built with the same flag. The lookup runs outside
		/// the lock so a slow call does not block the other thread; if two callers miss together,
		/// both build it and the later write is kept.
		/// </summary>
		public CachedTooltip GetCachedTooltip(int p, bool ov)
		{
			CachedTooltip inf;
			lock(cache)
			{
				if (cache.TryGetValue(p, out inf) && inf.IsNonInherited == ov)
					return inf;
			}

			inf = new CachedTooltip();
			inf.IsNonInherited = ov;
			inf.Summary = m_CompletionList.GetItemInfo(p, ov, out inf.Title, out inf.Footer, out inf.LinkClicked);
			lock(cache)
			{
				cache[p] = inf;
			}
			return inf;
		}

		/// <summary>
		/// For any character but backspace, offers the commit to the completion set with the filter
		/// text and original index; selected is 0 when nothing is selected or the row only has
		/// focus. An S_OK result or a blank character marks the commit, replaces the word when the
		/// set returned text, and classifies the character. Unless that class is trivia, the
		/// character is then typed into the editor. callDialogChar returns true after a commit,
		/// telling the form to hide, and commit is true for new-line characters. Exceptions are
		/// logged and leave the form open.
		/// </summary>
		internal void HandleCommitChar(char c, int nDisplayIndex, bool focusOnly, out bool callDialogChar, out bool commit)
		{
			CharInfo info = default(CharInfo);
			try
			{
				if (c != 8)
				{
					string cs;
					string completeWord = GetFilterText();
					int selected = (nDisplayIndex == -1 || focusOnly) ? 0 : 1;
					int hr = m_VsCompSet.OnCommit(completeWord, MapToOriginalIndex(nDisplayIndex), selected, (ushort)c, out cs);
					bool isBlank = CharInfo.IsBlankChar(c);

					if (hr == VSConstants.S_OK | isBlank)
					{
						CommitCompletionSetCalled = true;

						if (!string.IsNullOrEmpty(cs))
							m_CompletionList.ReplaceCurrentWord(m_TextView, cs, false, false);

						info = CharInfo.Classify(c, !focusOnly);
					}
				}

				callDialogChar = false;
				if (!info.IsTrivia)
					HandleSynthesizedChar(c, ref callDialogChar);

				if (CommitCompletionSetCalled)
					callDialogChar = true;
			}
			catch (Exception ee)
			{
				m_CompletionList.Logger.LogException(ee, "while trying to handle character event in the completion form");
				callDialogChar = false;
			}
			commit = info.IsNewLine;
		}

		/// <summary>
		/// The toolbar's show-inaccessible state is stored inverted as the hide preference. The
		/// session is disposed after saving.
		/// </summary>
		internal void SavePreferencesAndClose(bool IsPrioritizingNonInherited, bool IsPrioritizingCompatibles, bool IsFilteringByName, bool IsInaccesible)
		{
			var set = m_CompletionList.LanguageService;
			m_CompletionList.FilterFlags = FilterFlags;
			set.Settings.CodeCompletion.Preferences.PrioritizeNonInherited = IsPrioritizingNonInherited;
			set.Settings.CodeCompletion.Preferences.PrioritizeTypeMatch = IsPrioritizingCompatibles;
			set.Settings.CodeCompletion.Preferences.FilterByName = IsFilteringByName;
			set.Settings.CodeCompletion.Preferences.HideInaccessibleEntries = !IsInaccesible;
			set.Settings.Save();
			Dispose();
		}

		/// <summary>
		/// Logs the time since the completion set's timestamp, only for that type and while logging
		/// is on.
		/// </summary>
		internal void LogLatency()
		{
			if (m_CompletionList.Logger.IsEnabled && m_CompletionList is CppCompletionSet)
				m_CompletionList.Logger.Log("Total code completion latency: {0} msec", (int)(DateTime.Now - (m_CompletionList as CppCompletionSet).Timestamp).TotalMilliseconds);
		}

		/// <summary>
		/// Returns the vertical offset given at construction, used as the caret marker's height.
		/// </summary>
		public int LineHeight
		{
			get
			{
				return m_OffsetY;
			}
		}
	}

}
