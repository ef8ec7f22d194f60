/*
 * Keeps a list of copied texts, oldest first and newest last, and can store the OLE data object
 * captured with each text; it offers these entries as a popup menu in a text view. RecordClipboard
 * sends entries through AddEntry, which removes duplicate texts and drops the oldest entries to
 * stay within the configured size. ShowHistoryMenu lists the entries newest first, followed by a
 * search item. Choosing an entry, either directly or through ClipboardRingForm, goes through
 * Paste. Paste puts the entry back on the system clipboard, moves it to the end of the list and
 * runs the caller's callback. Recording and showing both do nothing unless clipboard history
 * tracking is on in the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using GalleRio.CppEngine;
using System.Drawing;
using System.ComponentModel;
using Dravidor;
using CppLanguageService;
using VisualGDBLanguageServices;

class ClipboardHistory
{
    private CppLanguageServiceObject _languageService;

    public ClipboardHistory(CppLanguageServiceObject languageService)
    {
        _languageService = languageService;
    }

    public class ClipboardEntry
    {
        /// <summary>
        /// Plain text of the copied content; a null value is shown as "(empty)" and never matches a
        /// non-empty search.
        /// </summary>
        public string Text;
        public DateTime Timestamp;

        const int MaxSnippetLen = 80;

        /// <summary>
        /// Builds a one-line menu label from the first non-blank line, cut to 80 characters, plus a
        /// count of the remaining lines. For example, "foo\n\nbar\n" trims to "foo\n\nbar", splits
        /// into 3 parts and gives "foo +2 lines". A single line of 100 characters gives its first
        /// 77 characters followed by "...", which is 80 in total.
        /// </summary>
        public override string ToString()
        {
            if (Text == null)
                return "(empty)";

            string text = Text.TrimEnd(new[] { '\r', '\n' });
            string extraInfo = "";

            if (text.Contains('\n'))
            {
                var parts = text.Split('\n');
                text = null;
                foreach(var l in parts)
                    if(l.Trim(new [] {'\r', ' ', '\t'}) != "")
                    {
                        text = l;
                        break;
                    }

                // Every line is blank, so the label can only show the line count.
                if (text == null)
                    return $"({parts.Length} empty lines)";

                extraInfo = " +" + (parts.Length - 1) + " line" + ((parts.Length == 2) ? "" : "s");
            }

            if (text.Length > MaxSnippetLen)
                text = text.Substring(0, MaxSnippetLen - 3) + "...";

            return text.Replace("\r", "") + extraInfo;
        }

     

        /// <summary>
        /// Returns a window of at most 80 characters around the first case-insensitive match of
        /// seed, with "..." marking any cut ends, or null when seed is absent. Example of the
        /// centered case: a 10-character seed at index 100 of a 200-character text gives
        /// seedDeficit 35, afterSeed 35 and beforeSeed 35. That makes start 65 and length 80, and
        /// the result is "..." + text + "...".
        /// </summary>
        string Abbreviate(string content, string seed)
        {
            content = content.Replace("\r", "").Trim();

            int index = content.IndexOf(seed, StringComparison.InvariantCultureIgnoreCase);
            if (index == -1)
                return null;

            // The match ends within the first 80 characters, so the snippet simply starts at the
            // beginning.
            if (index + seed.Length <= MaxSnippetLen)
            {
                if (content.Length <= MaxSnippetLen)
                    return content;
                return content.Substring(0, MaxSnippetLen) + "...";
            }
            else if (seed.Length >= MaxSnippetLen)
                return content.Substring(index, MaxSnippetLen) + "...";
            else
            {
                int seedDeficit = (MaxSnippetLen - seed.Length) / 2;
                int afterSeed = Math.Min(content.Length - (index + seed.Length), seedDeficit);
                // Any room not used after the seed, because the content ends early, is given to
                // the part before the seed.
                int beforeSeed = Math.Min(MaxSnippetLen - seed.Length - afterSeed, index);
                int start = index - beforeSeed;
                int length = seed.Length + beforeSeed + afterSeed;
                string result = content.Substring(start, length);
                if (start != 0)
                    result = "..." + result;
                if (start + length < content.Length)
                    result += "...";

                return result;
            }
        }

        /// <summary>
        /// Returns a preview for the search dialog, or null when the entry doesn't match; an empty
        /// seed matches every entry, even one whose text is null.
        /// </summary>
        internal ClipboardSearchResult Search(string seed)
        {
            if (string.IsNullOrEmpty(seed))
                return new ClipboardSearchResult() { Preview = ToString(), Entry = this };

            if (Text == null)
                return null;

            string abbreviatedVersion;
            if (!Text.Contains('\n'))
            {
                abbreviatedVersion = Abbreviate(Text, seed);
                if (abbreviatedVersion != null)
                    return new ClipboardSearchResult() { Preview = abbreviatedVersion, Entry = this };

                return null;
            }

            // Only the first matching line is previewed, with the same "+N lines" suffix that
            // ToString uses.
            var lines = Text.TrimEnd(new[] { '\r', '\n' }).Split('\n');
            foreach (var line in lines)
            {
                abbreviatedVersion = Abbreviate(line, seed);
                if (abbreviatedVersion != null)
                {
                    string plusLines = " +" + (lines.Length - 1) + " line" + ((lines.Length == 2) ? "" : "s");
                    return new ClipboardSearchResult() { Preview = abbreviatedVersion + plusLines, Entry = this };
                }
            }


            return null;
        }

        /// <summary>
        /// Values are rounded down: 59 seconds gives "59 seconds ago", 90 minutes gives "1 hour
        /// ago" and 125 minutes gives "2 hours ago". Exactly 60 minutes still gives "60 minutes
        /// ago", because hours are only reported above 60 minutes.
        /// </summary>
        public string TimeAgo
        {
            get
            {
                var delta = DateTime.Now - Timestamp;
                if(delta.TotalMinutes < 1)
                    return $"{(int)delta.TotalSeconds} seconds ago";
                int mins = (int)delta.TotalMinutes;
                if (mins == 1)
                    return "1 minute ago";
                if(mins > 60)
                {
                    int hours = mins / 60;
                    if (hours == 1)
                        return "1 hour ago";
                    else
                        return hours + " hours ago";
                }
                return mins + " minutes ago";
            }
        }

        /// <summary>
        /// OLE data object read from the system clipboard along with this text; Paste tries it
        /// before falling back to Text.
        /// </summary>
        public object Data;

        public class ClipboardSearchResult
        {
            public string Preview;
            public ClipboardEntry Entry;
        }
    }

    /// <summary>
    /// Carries the target view and callback so that menu item handlers, which only receive the
    /// item, can reach them through GetCurrentParent.
    /// </summary>
    class HistoryContextMenu : ContextMenuStrip
    {
        public readonly IVsTextView View;
        public readonly ThreadStart Callback;
        public HistoryContextMenu(IVsTextView textView, ThreadStart retry)
        {
            View = textView;
            Callback = retry;
        }
    }

    /// <summary>
    /// If there is no data object, or OleSetClipboard fails, only the text is put back. The entry
    /// then becomes the newest, with a fresh timestamp. The callback given to ShowHistoryMenu runs
    /// last, after the clipboard already holds the chosen content.
    /// </summary>
    private void Paste(HistoryContextMenu cm, ClipboardEntry entry)
    {
        if (entry == null)
            return;
        if (entry.Data == null || Microsoft.VisualStudio.ErrorHandler.Failed(OleSetClipboard(entry.Data)))
            ClipboardHelper.SetText(IntPtr.Zero, entry.Text);
        _entries.Remove(entry);
        _entries.Add(entry);
        entry.Timestamp = DateTime.Now;
        cm.Callback();
    }

    void PasteEntry(object sender, EventArgs args)
    {
        var mi = sender as ToolStripMenuItem;
        if (mi == null)
            return;

        var cm = mi.GetCurrentParent() as HistoryContextMenu;
        if (cm == null)
            return;

        var entry = mi.Tag as ClipboardEntry;
        if (entry == null)
            return;

        Paste(cm, entry);
    }

    [DllImport("ole32.dll")]
    static extern int OleGetClipboard([MarshalAs(UnmanagedType.IUnknown)] out object data);
    [DllImport("ole32.dll")]
    static extern int OleSetClipboard([MarshalAs(UnmanagedType.IUnknown)] object data);
    List<ClipboardEntry> _entries = new List<ClipboardEntry>();

    /// <summary>
    /// clipboardText is recorded as its own entry only when it is non-empty and differs from the
    /// system clipboard text. The system clipboard text is added last, so it ends up as the newest
    /// entry, together with the OLE object read alongside it. The result code of OleGetClipboard
    /// isn't checked.
    /// </summary>
    public void RecordClipboard(string clipboardText)
    {
        if (!_languageService.Settings.TypingAssist.TrackClipboardHistory)
            return;

        var sysClipboardText = ClipboardHelper.GetText((IntPtr)0);

        if (clipboardText != sysClipboardText && !string.IsNullOrEmpty(clipboardText))
            AddEntry(clipboardText);

        object dummy;
        OleGetClipboard(out dummy);
        AddEntry(sysClipboardText, dummy);
    }

    /// <summary>
    /// An entry with the same text is moved to the end and given a new timestamp instead of being
    /// added again. It keeps its old data object unless a new one is passed. Returning right after
    /// the change stops the foreach from going on over the changed list. A new entry is appended,
    /// and then the oldest entries at the front are removed down to ClipboardHistorySize; for
    /// example, 12 entries with a size of 10 lose indexes 0 and 1.
    /// </summary>
    private void AddEntry(string clipboardText, object clipboardContent = null)
    {
        foreach (var e in _entries)
            if (e.Text == clipboardText)
            {
                _entries.Remove(e);
                _entries.Add(e);
                e.Timestamp = DateTime.Now;
                if (clipboardContent != null)
                    e.Data = clipboardContent;
                return;
            }

        _entries.Add(new ClipboardEntry() { Text = clipboardText, Timestamp = DateTime.Now, Data = clipboardContent });
        if (_entries.Count > _languageService.Settings.TypingAssist.ClipboardHistorySize)
        {
            _entries.RemoveRange(0, _entries.Count - _languageService.Settings.TypingAssist.ClipboardHistorySize);
        }
    }

    ///<summary>Returns true if the event has been handled</summary>
    public bool ShowHistoryMenu(int cx, int cy, IVsTextView view, ThreadStart retry)
    {
        if (!_languageService.Settings.TypingAssist.TrackClipboardHistory)
            return false;
        // The menu needs at least two entries; returning false leaves the event to the caller.
        if (_entries.Count < 2)
            return false;

        var colors = _languageService.FontsAndColors.GetCompletionVisualSettings();
        HistoryContextMenu menu = new HistoryContextMenu(view, retry);
        menu.BackColor = colors.ListColor;
        menu.ForeColor = colors.ListTextColor;


        menu.Renderer = new HistoryMenuRenderer(colors);
        // Walks backwards from the newest entry and shows at most MaxClipboardHistoryLines items.
        for (int i = _entries.Count - 1, visible = 0; (i >= 0) && visible < _languageService.Settings.TypingAssist.MaxClipboardHistoryLines; i--, visible++)
        {
            ToolStripMenuItem it = new ToolStripMenuItem(_entries[i].ToString());
            it.Tag = _entries[i];
            it.Click += PasteEntry;
            // Values of visible from 0 to 10 get F1 through F11; later items get no shortcut.
            if (visible <= 10)
                it.ShortcutKeys = Keys.F1 + visible;
            menu.Items.Add(it);
        }

        // The search item always comes last, and its dialog covers the whole list, not only the
        // items shown in the menu.
        ToolStripMenuItem search = new ToolStripMenuItem("(search...)");
        search.Image = Resources.search16;
        search.Click += Search;
        search.ShortcutKeys = Keys.F12;
        menu.Items.Add(search);

        menu.Opening += Menu_Opening;

        menu.Show(cx, cy);

        return true;
    }

    /// <summary>
    /// Pastes the dialog's selection only when the dialog closes with OK; Paste ignores a null
    /// selection.
    /// </summary>
    private void Search(object sender, EventArgs e)
    {
        var mi = sender as ToolStripMenuItem;
        if (mi == null)
            return;

        var cm = mi.GetCurrentParent() as HistoryContextMenu;
        if (cm == null)
            return;

        using (var ser = new ClipboardRingForm(_entries))
        {
            if (ser.ShowDialog() != DialogResult.OK)
                return;
            Paste(cm, ser.SelectedItem);
        }
    }


    /// <summary>
    /// Preselects the second item, which is the entry just before the newest, when the menu has at
    /// least two items.
    /// </summary>
    private void Menu_Opening(object sender, CancelEventArgs e)
    {
        var cm = sender as ContextMenuStrip;
        if (cm == null)
            return;

        if (cm.Items.Count < 2)
            return;

        cm.Items[1].Select();
    }

    /// <summary>
    /// Paints the menu in the editor's completion-list colors: selected items get the selection
    /// background and text color, and the image margin is left unpainted.
    /// </summary>
    class HistoryMenuRenderer : ToolStripProfessionalRenderer
    {
        CodeCompletionVisualSettings cs;
        public HistoryMenuRenderer(CodeCompletionVisualSettings vs)
        {
            cs = vs;
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if(e.Item.Selected)
                using (var br = new SolidBrush(cs.SelectedTextBackground))
                    e.Graphics.FillRectangle(br, e.Item.ContentRectangle);
            else
                base.OnRenderMenuItemBackground(e);
        }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.Item.ForeColor = e.Item.Selected ? cs.SelectedTextColor : cs.ListTextColor;
            base.OnRenderItemText(e);
        }
    }
}
