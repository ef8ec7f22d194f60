/*
 * Keeps a most-recent-last list of clipboard contents and offers it as a themed popup menu for
 * putting an earlier entry back on the clipboard. Synchronize records the current clipboard text
 * together with its OLE data object, so a later pick can restore more than plain text. Show builds
 * a menu from the newest entries plus a search item. Both item clicks and the search dialog lead
 * to ProcessSelection, which sets the clipboard, moves the entry to the newest position and runs
 * the callback passed to Show. Tracking and display do nothing while the TrackClipboardHistory
 * setting is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Threading;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Runtime.InteropServices;
using CppLanguageService.Properties;

internal class ClipboardHistoryMenu
{
  public ClipboardHistoryMenu(CppLanguageEngine caching)
  {
    _caching = caching;
  }
  public void Synchronize(string text)
  {
    if (!_caching.Settings.TypingAssist.TrackClipboardHistory)
      return;

    string currentText = NativeClipboard.GetText(IntPtr.Zero);
    // The passed text is recorded first, without a data object, only when it is non-empty and
    // differs from the clipboard; the clipboard content is added after it so it becomes the newest
    // entry.
    if (text != currentText && !String.IsNullOrEmpty(text))
      AddEntry(text, null);

    object current;
    OleGetClipboard(out current);
    AddEntry(currentText, current);
  }
  void AddEntry(string text, object dataObject)
  {
    // Entries are matched by text alone, so a repeat is moved to the end instead of being
    // duplicated; its data object is replaced only when a new one is supplied.
    foreach (ClipboardEntry entry in _entries)
    {
      if (entry.Text == text)
      {
        _entries.Remove(entry);
        _entries.Add(entry);
        entry.UseTime = DateTime.Now;
        if (dataObject != null)
          entry.DataObject = dataObject;
        // Returning right after changing the list keeps the foreach from resuming on a modified
        // list, which would throw.
        return;
      }
    }

    _entries.Add(new ClipboardEntry {Text = text, UseTime = DateTime.Now, DataObject = dataObject});
    // Oldest entries sit at the front, so trimming removes from index 0; with a size of 20 and 21
    // entries, one entry is dropped.
    if (_entries.Count > _caching.Settings.TypingAssist.ClipboardHistorySize)
      _entries.RemoveRange(0, _entries.Count - _caching.Settings.TypingAssist.ClipboardHistorySize);

  }

  public bool Show(int x, int y, IVsTextView view, ThreadStart invoker)
  {
    if (!_caching.Settings.TypingAssist.TrackClipboardHistory)
      return false;

    // With a single entry the menu could only offer what is already on the clipboard.
    if (_entries.Count < 2)
      return false;

    var currentTheme = _caching.GetDefaultFont();
    var menu = new HistoryContextMenu(view, invoker);
    menu.BackColor = currentTheme.BackgroundColor;
    menu.ForeColor = currentTheme.TextColor;
    menu.Renderer = new HistoryMenuRenderer(currentTheme);

    // Walks backwards from the newest entry, stopping after MaxClipboardHistoryLines items.
    for (int i = _entries.Count - 1, lines = 0; i >= 0 && lines < _caching.Settings.TypingAssist.MaxClipboardHistoryLines; i--, lines++)
    {
      var item = new ToolStripMenuItem(_entries[i].ToString()) {Tag = _entries[i]};
      item.Click += menuItem_Click;
      if (lines <= 10)
        item.ShortcutKeys = Keys.F1 + lines;
      menu.Items.Add(item);
    }

    ToolStripMenuItem more = new ToolStripMenuItem("(search...)");
    more.Image = Resources.search16;
    more.Click += more_Click;
    more.ShortcutKeys = Keys.F12;
    menu.Items.Add(more);

    menu.Opening += cm_Opening;
    menu.Show(x, y);

    return true;
  }

  void more_Click(object sender, EventArgs e)
  {
    var q = sender as ToolStripMenuItem;
    if (q == null)
      return;

    var menu = q.GetCurrentParent() as HistoryContextMenu;
    if (menu == null)
      return;

    // The dialog gets the live entry list; on OK its chosen entry goes through the same path as a
    // menu click.
    using (var dlg = new SearchDialog(_entries))
    {
      if (((DisplayHelper)dlg).ShowModal() == DialogResult.OK)
        ProcessSelection(menu, dlg.Result);
    }
  }


  void menuItem_Click(object sender, EventArgs e)
  {
    var q = sender as ToolStripMenuItem;
    if (q == null)
      return;

    var menu = q.GetCurrentParent() as HistoryContextMenu;
    if (menu == null)
      return;

    var entry = q.Tag as ClipboardEntry;
    if (entry == null)
      return;

    ProcessSelection(menu, entry);
  }

  void ProcessSelection(HistoryContextMenu menu, ClipboardEntry entry)
  {
    if (entry == null)
      return;

    // Restoring the saved OLE data object keeps its other formats; when there is none or
    // OleSetClipboard fails, only the text is placed on the clipboard.
    if (entry.DataObject == null || ErrorHandler.Failed(OleSetClipboard(entry.DataObject)))
      NativeClipboard.SetText(IntPtr.Zero, entry.Text);

    _entries.Remove(entry);
    _entries.Add(entry);
    entry.UseTime = DateTime.Now;

    // Runs the callback given to Show once the clipboard holds the chosen entry.
    menu.Invoker();
  }

  void cm_Opening(object sender, CancelEventArgs e)
  {
    var menu = sender as ContextMenuStrip;
    if (menu != null && menu.Items.Count >= 2)
      // skip the top most (last used) item
      menu.Items[1].Select();
  }

  public class ClipboardEntry
  {
    public string Text;
    public DateTime UseTime;

    const int MaxLen = 80;

    public object DataObject;

    /// <summary>
    /// Builds the one-line menu label: multi-line text shows its first non-blank line and a count
    /// of the others, so "a\nb\nc" gives "a +2 lines", while three blank lines give "(3 empty
    /// lines)".
    /// </summary>
    public override string ToString()
    {
      if (Text == null)
        return "(empty)";

      string t = Text.TrimEnd('\r', '\n');
      string s = "";
      if (t.Contains("\n"))
      {
        var lines = t.Split('\n');
        t = null;
        foreach (var l in lines)
          if (l.Trim('\r', ' ', '\t') != "")
          {
            t = l;
            break;
          }

        if (t == null)
          return String.Format("({0} empty lines)", lines.Length);

        s = String.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
      }

      // Long labels keep 77 characters plus "...", for 80 in total.
      if (t.Length > MaxLen)
        t = t.Substring(0, MaxLen - 3) + "...";

      return t.Replace("\r", "") + s;
    }

    /// <summary>
    /// Returns null when the keyword is absent (ignoring case), otherwise a window of about MaxLen
    /// characters around it. With 200 characters and a 10-character keyword at 100, adjMaxLen is
    /// 35, right and left are both 35, so characters 65 to 144 are kept with "..." on both sides.
    /// </summary>
    string Crop(string text, string keyword)
    {
      const string ELLIPSIS = "...";
      text = text.Replace("\r", "").Trim();

      int keyPos = text.IndexOf(keyword, StringComparison.InvariantCultureIgnoreCase);
      if (keyPos == -1)
        return null;

      // A keyword ending within the first MaxLen characters is visible from the start of the text.
      if (keyPos + keyword.Length <= MaxLen)
      {
        if (text.Length <= MaxLen)
          return text;
        return text.Substring(0, MaxLen) + ELLIPSIS;
      }

      // The text holds the whole keyword from keyPos, so at least MaxLen characters follow keyPos
      // here.
      if (keyword.Length >= MaxLen)
        return text.Substring(keyPos, MaxLen) + ELLIPSIS;

      int adjMaxLen = (MaxLen - keyword.Length) / 2;
      int right = Math.Min(text.Length - (keyPos + keyword.Length), adjMaxLen);
      int left = Math.Min(MaxLen - keyword.Length - right, keyPos);
      int start = keyPos - left;
      int length = keyword.Length + left + right;

      string result = text.Substring(start, length);
      if (start != 0)
        result = ELLIPSIS + result;
      if (start + length < text.Length)
        result = result + ELLIPSIS;
      return result;
    }

    /// <summary>
    /// An empty keyword matches every entry with its normal label; otherwise only the first line
    /// containing the keyword is shown, followed by the same line-count suffix as ToString.
    /// </summary>
    internal EntrySearchResult FindResult(string keyword)
    {
      if (String.IsNullOrEmpty(keyword))
        return new EntrySearchResult { DisplayText = ToString(), Entry = this};

      if (Text == null)   // empty entry
        return null;

      if (!Text.Contains("\n"))
      {
        string result = Crop(Text, keyword);
        if (result != null)
          return new EntrySearchResult { DisplayText = result, Entry = this};
        return null;
      }

      string[] lines = Text.TrimEnd('\r', '\n').Split('\n');
      foreach (string line in lines)
      {
        string result = Crop(line, keyword);
        if (result != null)
        {
          string s = String.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
          return new EntrySearchResult { DisplayText = result + s, Entry = this};
        }
      }
      return null;
    }

    public string UseTimeString
    {
      get
      {
        TimeSpan diff = DateTime.Now - UseTime;
        if (diff.TotalMinutes < 1)
          return String.Format("{0} seconds ago", (int)diff.TotalSeconds);

        int minutes = (int)diff.TotalMinutes;
        if (minutes == 1)
          return "1 minute ago";
        // Hours use integer division, so 61 to 119 minutes read "1 hour ago", while exactly 60
        // minutes reads "60 minutes ago".
        if (minutes > 60)
        {
          long hours = minutes / 60;
          if (hours == 1)
            return "1 hour ago";
          else
            return hours + " hours ago";
        }
        return minutes + " minutes ago";
      }
    }

    public class EntrySearchResult
    {
      public string DisplayText;
      public ClipboardEntry Entry;
    }
  }
  CppLanguageEngine _caching;
  /// <summary>
  /// Ordered oldest first; the last element is the most recently used entry.
  /// </summary>
  readonly List<ClipboardEntry> _entries = new List<ClipboardEntry>();

  [DllImport("ole32.dll")]
  private static extern int OleGetClipboard([MarshalAs(UnmanagedType.IUnknown)] out object lplpDataObject);

  [DllImport("ole32.dll")]
  private static extern int OleSetClipboard([MarshalAs(UnmanagedType.IUnknown)]object lplpDataObject);

  /// <summary>
  /// Carries the view and callback so click handlers can reach them from the clicked item through
  /// GetCurrentParent.
  /// </summary>
  private class HistoryContextMenu : ContextMenuStrip
  {
    public readonly IVsTextView Parent;
    public readonly ThreadStart Invoker;

    public HistoryContextMenu(IVsTextView parent, ThreadStart invoker)
    {
      Parent = parent;
      Invoker = invoker;
    }
  }

  private class HistoryMenuRenderer : ToolStripProfessionalRenderer
  {
    private AppearanceOptions _Theme;
    public HistoryMenuRenderer(AppearanceOptions theme)
    {
      _Theme = theme;
    }

    /// <summary>
    /// Selected items get the theme's selection color over their content rectangle; others use the
    /// base drawing.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
      if (e.Item.Selected)
        using(var brush = new SolidBrush(_Theme.SelectedBackgroundColor))
          e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
      else
        base.OnRenderMenuItemBackground(e);
    }

    /// <summary>
    /// Left empty so no image margin band is drawn.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
      // The color is set on the item before the base drawing so text follows the theme for both
      // selected and unselected items.
      e.Item.ForeColor = e.Item.Selected ? _Theme.SelectedTextColor : _Theme.TextColor;
      base.OnRenderItemText(e);
    }
  }
}
