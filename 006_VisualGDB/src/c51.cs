/*
 * A text box that completes the word before the first space from a dictionary of suggestions,
 * using a filterable popup list, a tooltip drop-down and a hint popup. On each edit, OnTextChanged
 * looks the word up in SuggestionSource. An exact match shows its tooltip; otherwise the popup
 * list is opened and filtered. PreProcessMessage intercepts Ctrl+Space, Ctrl+Shift+Space, Tab,
 * Escape and Alt before normal key handling. AutoCompleteController keeps one replaceable
 * SuggestionPopup for any window host. BrowserKeyFilter forwards editing keys and characters from
 * a web browser control to an AutoCompleteTextBox.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

public class AutoCompleteTextBox: TextBox, IWindowHost
{
    /// <summary>
    /// Must be assigned before any non-empty text is entered, because OnTextChanged calls Contains
    /// and Get on it without a null check.
    /// </summary>
    SuggestionSource suggestions;
    /// <summary>
    /// Created on the first ShowSuggestions call and reused after that.
    /// </summary>
    SuggestionPopup popup;
    HintPopup hintPopup;
    /// <summary>
    /// suppressLostFocus is true only while a tooltip or hint is being shown, so OnLostFocus does
    /// not hide it. isCompleting is true during ProcessKey, so the text change it causes does not
    /// reopen the list.
    /// </summary>
    bool suppressLostFocus; bool isCompleting; 
    
    /// <summary>
    /// The entry whose word matches the current word exactly, or null. Tab handling and ShowTooltip
    /// both branch on it.
    /// </summary>
    SuggestionSource.Suggestion2 currentSuggestion;
    private IContainer components;
    bool suggestionsEnabled = true;
    private bool tabCompletes = true;   
    private bool autoShowPopup = true;
    private bool showListOnChange = true;
    DropDownList2 dropDown = new DropDownList2();

    /// <summary>
    /// hintPopup is created here and never reassigned, so later members read hintPopup.Visible
    /// without a null check.
    /// </summary>
    public AutoCompleteTextBox()
    {
        InitializeComponent();
        hintPopup = new HintPopup(this);
    }

    /// <summary>
    /// When true, an exact match or a completed word shows the suggestion's tooltip.
    /// </summary>
    public bool ShowListOnChange
    {
        get
        {
            return showListOnChange;
        }
        set
        {
            showListOnChange = value;
        }
    }

    public bool TabCompletes
    {
        get
        {
            return tabCompletes;
        }
        set
        {
            tabCompletes = value;
        }
    }

    /// <summary>
    /// When false, typing only filters a list that is already open and never opens one.
    /// </summary>
    public bool AutoShowPopup
    {
        get
        {
            return autoShowPopup;
        }
        set
        {
            autoShowPopup = value;
        }
    }

    public bool SuggestionsEnabled
    {
        get
        {
            return suggestionsEnabled;
        }
    }

    public SuggestionSource Suggestions
    {
        get
        {
            return suggestions;
        }
        set
        {
            suggestions = value;
        }
    }

    /// <summary>
    /// Returns the text up to the first space, or all of it if there is none. For example, "foo
    /// bar" gives "foo".
    /// </summary>
    string CurrentWord
    {
        get
        {
            int i = Text.IndexOf(' ');
            if (i == -1)
            {
                return Text;
            }
            else
            {
                return Text.Substring(0, i);
            }
        }
        // Replaces only the leading word, keeps the rest and moves the caret. Example: Text "fo
        // bar" with the caret at 5 has i=2; setting "foo" gives "foo bar" with the caret at
        // 3+(5-2)=6, still after "ba". A caret inside the word moves to the end of the new word.
        set
        {
            int selectionStart = SelectionStart;
            int selectionLength = SelectionLength;
            int i = Text.IndexOf(' ');
            if (i == -1)
            {
                Text = value;
            }
            else
            {
                Text = value + Text.Substring(i);
            }
            if (i == -1)
            {
                SelectionStart = Text.Length;
            }
            else if (selectionStart < i)
            {
                SelectionStart = value.Length;
            }
            else
            {
                SelectionStart = value.Length + (selectionStart - i);
            }
            // The selection length is restored after Text is reassigned.
            SelectionLength = selectionLength;
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // Empty text clears the match and closes the tooltip, hint and list. The base call still
        // runs so TextChanged subscribers are notified.
        if (Text == "") 
        {
            currentSuggestion = null;
            HidePopups(); 

            if (popup != null && popup.IsShown) 
            {
                popup.HideList();
            }
            if (hintPopup.Visible) 
            {
                hintPopup.Hide();
            }
            base.OnTextChanged(e);
            return;
        }

        // The list stays untouched during programmatic completion, and also when auto-show is off
        // and the list is not already open.
        bool suppressPopup = false;
        if (isCompleting || (!autoShowPopup && (popup == null || !popup.IsShown)))
        {
            suppressPopup = true;
        }
        
        // Matching only runs while no space has been typed. After a space, the first word is just
        // looked up.
        if (Text.IndexOf(' ') == -1) 
        {
            string word = CurrentWord;
            
            // An exact match closes the list and may show the tooltip. A partial word opens or
            // filters the list instead.
            if (suggestions.Contains(word)) 
            {
                currentSuggestion = suggestions.Get(word);
                if (popup != null && !suppressPopup) 
                {
                    popup.HideList();
                }
                if (showListOnChange)
                {
                    ShowTooltip();
                }
            } 
            else 
            {
                currentSuggestion = null;
                if (!suppressPopup) 
                {
                    ShowSuggestions();   
                }
            }
        }
        else 
        {
            // Get returns null for an unknown word instead of throwing.
            currentSuggestion = suggestions.Get(CurrentWord);
        }

        base.OnTextChanged(e);
    }

    /// <summary>
    /// Retargets a message from another window to this control's handle. It then runs through
    /// PreProcessMessage so the shortcuts apply, and reaches WndProc only if it was not consumed.
    /// </summary>
    public void ProcessMessage(Message m)
    {
        m.HWnd = Handle;
        if (this.PreProcessMessage(ref m))
        {
            return;
        }
        this.WndProc(ref m);
    }

    /// <summary>
    /// Replaces the current word with the item's Name. A space is appended only when Space chose
    /// the item and the text has no space yet, so "fo" plus item "foo" plus Space gives "foo ".
    /// </summary>
    public virtual void ProcessKey(IProjectInfo item, Keys key)
    {
        isCompleting = true;
        int i = this.Text.IndexOf(' ');
        string word = item.Name;
        if (i == -1 && key == Keys.Space)
        {
            word += " ";
        }
        CurrentWord = word;

        if (showListOnChange) 
        {
            ShowTooltip();
        }
        isCompleting = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {

        base.OnKeyDown(e);
    }

    public override bool PreProcessMessage(ref Message msg)
    {
        // Only these two message codes are inspected, and their WParam is read as a Keys value.
        // Returning true consumes the key.
        if (msg.Msg == 0x100 || msg.Msg == 0x104)
        {
            Keys key = (Keys)(int)msg.WParam;
            // Ctrl+Space without Shift opens the list; Ctrl+Shift+Space shows the tooltip.
            if (key == Keys.Space && (ModifierKeys & Keys.Control) != 0 && (ModifierKeys & Keys.Shift) == 0) 
            {
                ShowSuggestions();
                return true;
            }
            if (key == Keys.Space && (ModifierKeys & Keys.Control) != 0 && (ModifierKeys & Keys.Shift) != 0) {
                ShowTooltip();
                return true;
            }
            // Tab is always consumed, so focus never moves on, even when nothing completes. With
            // no exact match it asks the popup for a completion; with a match it shows the detail
            // hint.
            if (key == Keys.Tab)
            {
                if (popup != null && tabCompletes && currentSuggestion == null) 
                {
                    String completion = popup.CompleteWord(CurrentWord);
                    if (completion != null) 
                    {
                        CurrentWord = completion;
                        if (showListOnChange) 
                        {
                            ShowTooltip();
                        }
                    }
                }
                else if (currentSuggestion != null) 
                {
                    ShowHint();
                }
                return true;
            }
            // Escape and Alt close the tooltip and hint but fall through, so base processing still
            // sees the key and the list is left open.
            if (key == Keys.Escape || key == Keys.Menu)
            {
                HidePopups();
            }
        }
        return base.PreProcessMessage(ref msg);
    }

    /// <summary>
    /// The list is shown first and then filtered by the current word.
    /// </summary>
    private void ShowSuggestions() 
    {

        if (popup == null) 
        {
            popup = suggestions.CreatePopup(null, this);
        }
        if (hintPopup.Visible) 
        {
            hintPopup.Hide();
        }
        if (popup != null)
        {
            popup.ShowList(false);
            popup.FilterItems(CurrentWord, false);
        }
    }

    /// <summary>
    /// Nothing is shown without an exact match or when its tooltip is empty.
    /// </summary>
    private void ShowTooltip() 
    {
        if (currentSuggestion == null) 
        {
            return;
        }
        
        if (currentSuggestion.Tooltip == "") 
        {
            return;
        }
        suppressLostFocus = true;
        
        dropDown.LongText = currentSuggestion.Tooltip;
        dropDown.shortenLongText = true;
        dropDown.Show(this, 0, false);
        
        // Focus returns to the text box after the drop-down shows. The suppressLostFocus flag
        // keeps that focus change from closing the popups.
        Focus();
        suppressLostFocus = false;
    }
    
    /// <summary>
    /// Leaves the suggestion list open; callers close it separately.
    /// </summary>
    private void HidePopups() 
    {
        if (dropDown.Visible) 
        {
            dropDown.Hide();
        }
        if (hintPopup.Visible) 
        {
            hintPopup.Hide();
        }
    }

    /// <summary>
    /// Closes the tooltip first so only the hint, showing Detail, remains visible.
    /// </summary>
    private void ShowHint() 
    {
        suppressLostFocus = true;
        if (dropDown.Visible) 
        {
            dropDown.Hide();
        }
        
        if (currentSuggestion != null)
        {
            hintPopup.ShowHint(this, currentSuggestion.Detail);
        }
        suppressLostFocus = false;
    }

    protected override void OnLostFocus(EventArgs e)
    {
        if (!suppressLostFocus) 
        {
            HidePopups();
        }
        base.OnLostFocus(e);
    }

    public Control HostControl
    {
        get
        {
            return this;
        }
    }

    public string Title
    {
        get
        {
            return Text;
        }

    }

    /// <summary>
    /// Returns the display rectangle in screen coordinates.
    /// </summary>
    public Rectangle Bounds
    {
        get
        {
            return this.RectangleToScreen(this.DisplayRectangle);
        }
    }

    public void SetVisible(bool visible)
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// With HideSelection off, the selection stays highlighted while another window has focus.
    /// </summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();
        this.HideSelection = false;
        this.ResumeLayout(false);
    }
    
}
 
/// <summary>
/// Holds at most one popup. Each Show call hides the previous popup and replaces it.
/// </summary>
public class AutoCompleteController
{
    SuggestionPopup popup;
    IWindowHost host;
    public Color PopupColor;

    public AutoCompleteController(IWindowHost host)
    {
        this.host = host;
    }

    /// <summary>
    /// Builds a fresh SuggestionPopup from the list on every call. PopupColor is copied at this
    /// point, so set it before calling Show.
    /// </summary>
    public void Show(ISuggestionList list, bool focus, bool flag)
    {
        if (popup != null)
        {
            popup.HideList();
        }
        popup = new SuggestionPopup(list, this.host, flag);
        popup.ListBackColor = PopupColor;
        if (popup != null)
        {
            popup.ShowList(focus);
        }
    }

    public void Hide()
    {
        if (popup != null)
        {
            popup.HideList();
        }
    }

    public bool IsVisible
    {
        get
        {
            return (popup != null) && popup.IsShown;
        }
    }
    
    /// <summary>
    /// Does nothing when no popup exists or the text is null.
    /// </summary>
    public void Update(string text, bool flag)
    {
        if (popup != null && text != null)
        {
            popup.FilterItems(text, flag);
        }
    }

    /// <summary>
    /// Reloads only while the popup is shown.
    /// </summary>
    public void Refresh()
    {
        if (!IsVisible) 
        {
            return;
        }
        popup.Reload();
    }
}

/// <summary>
/// Forwards keys only when Host is set; otherwise it behaves as a plain browser.
/// </summary>
class BrowserKeyFilter : WebBrowser
{
    internal AutoCompleteTextBox Host;

    public BrowserKeyFilter()
    {
        InitializeComponent();
    }

    public override bool PreProcessMessage(ref Message msg)
    {
        if (Host != null)
        {
            if (msg.Msg == 0x100 || msg.Msg == 0x104)
            {
                Keys key = (Keys)(int)msg.WParam;
                if (HandleCloseKey(key))
                {                    
                    return true;
                }
                // Caret movement, Delete and Tab are handled by the host text box and consumed, so
                // the browser does not act on them.
                if (key == Keys.Left || key == Keys.Right || key == Keys.Home || key == Keys.End
                    || key == Keys.Delete || key == Keys.Tab) 
                {
                    Host.ProcessMessage(msg);
                    return true;
                }
                // Backspace returns false without calling the base, so it is not consumed here and
                // goes on to normal dispatch.
                if (key == Keys.Back) 
                { 
                    return false; 
                }
            }
            // Typed characters are forwarded, so the host's text changes and its filtering
            // follows.
            if (msg.Msg == 0x102)
            {
                Host.ProcessMessage(msg);
                return true;
            }
        }
        return base.PreProcessMessage(ref msg);
    }

    /// <summary>
    /// Hides the control two levels up. This requires the browser to be nested at least that deep.
    /// </summary>
    bool HandleCloseKey(Keys key)   
    {
        if (key == Keys.Escape || key == Keys.Menu)
        {
            Parent.Parent.Hide();
            return true;
        }
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
    }

    private IContainer components;
}

/// <summary>
/// Stores suggestions keyed by word using the dictionary's default comparer, which is ordinal and
/// case-sensitive.
/// </summary>
public class SuggestionSource
{
    List<Image> images = new List<Image>();
    Dictionary<string, Suggestion2> entries = new Dictionary<string, Suggestion2>();

    internal List<Image> Images
    {
        get
        {
            return images;
        }
    }

    /// <summary>
    /// An image index past the images added so far becomes -1, so add images first. A duplicate
    /// word keeps its first entry.
    /// </summary>
    public bool AddSuggestion(string word, int imageIndex, string label, string tooltip, string detail)
    {
        if (imageIndex >= images.Count)
        {
            imageIndex = -1;
        }
        if (!entries.ContainsKey(word))
        {
            entries.Add(word, new Suggestion2(word, label, tooltip, detail, imageIndex));
        }
        return false;
    }

    /// <summary>
    /// Returns the new image's index, for use with AddSuggestion.
    /// </summary>
    public int AddImage(Image image)
    {
        images.Add(image);
        return images.Count - 1;
    }

    internal SuggestionPopup CreatePopup(string text, IWindowHost host)
    {
        return new SuggestionPopup(this, text, host, true);
    }

    /// <summary>
    /// A null prefix matches every entry. Otherwise the compare is ordinal: prefix "ab" matches
    /// "abc" but not "Abc" or "a". Order follows dictionary enumeration.
    /// </summary>
    internal ISuggestionList CreateList(string prefix)
    {
        List<Suggestion2> found = new List<Suggestion2>();
        foreach (KeyValuePair<string, Suggestion2> entry in entries)
        {
            if (prefix == null || entry.Key.Length >= prefix.Length && entry.Key.Substring(0, prefix.Length) == prefix)
            {
                found.Add(entry.Value);
            }
        }
        return new SuggestionList(this, found);
    }

    /// <summary>
    /// Uses the same prefix test as CreateList, so it equals the number of items that list would
    /// hold.
    /// </summary>
    public int CountMatching(string prefix)
    {
        int i = 0;
        foreach (KeyValuePair<string, Suggestion2> entry in entries)
        {
            if (prefix == null || entry.Key.Length >= prefix.Length && entry.Key.Substring(0, prefix.Length) == prefix)
            {
                i++;
            }
        }
        return i;
    }

    public bool Contains(string word)
    {
        return entries.ContainsKey(word);
    }

    /// <summary>
    /// A missing word, or a null one, throws inside the indexer; the catch turns that into null.
    /// </summary>
    public Suggestion2 Get(string word)
    {
        try
        {
            return entries[word];
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps the interface onto the fields: Id is ImageIndex, Name is Word, Path is Label and
    /// Version is Tooltip. Description is always null and IsLoaded is always false.
    /// </summary>
    public class Suggestion2: IProjectInfo
    {
        public string Word;
        public string Label;
        public string Tooltip;
        public string Detail;
        public int ImageIndex;

        public Suggestion2(string word, string label, string tooltip, string detail, int imageIndex)
        {
            Word = word;
            Label = label;
            Tooltip = tooltip;
            Detail = detail;
            ImageIndex = imageIndex;
        }

        int IProjectInfo.Id
        {
            get
            {
                return ImageIndex;
            }
        }

        string IProjectInfo.Name
        {
            get
            {
                return Word;
            }
        }
        string IProjectInfo.Path
        {
            get
            {
                return Label;
            }
        }
        
        public string Version
        {
            get 
            {
                return Tooltip;
            }
        }

        public string Description
        {
            get
            {
                return null;
            }
        }

        public bool IsLoaded
        {
            get 
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Copies the matches into its own list, while ImageList reads the source's live image list.
    /// </summary>
    class SuggestionList: ISuggestionList 
    {
        List<IProjectInfo> items;
        SuggestionSource source;

        public SuggestionList(SuggestionSource source, List<Suggestion2> suggestions)
        {
            this.source = source;
            items = new List<IProjectInfo> ();
            foreach (IProjectInfo item in suggestions)
            {
                this.items.Add(item);
            }
        }

        public System.Collections.IEnumerable ImageList
        {
            get { return source.Images; }
        }
        
        public System.Collections.Generic.IEnumerable<IProjectInfo> Items
        {
            get { return items; }
        }
    }
}
