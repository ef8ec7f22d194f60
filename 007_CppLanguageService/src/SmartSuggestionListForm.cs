/*
 * Shows a borderless pop-up list of code completion suggestions next to the editor caret and
 * drives one completion session at a time. ShowSession creates a CompletionSession, which puts
 * itself at the front of the text view's command chain and keeps the next target so it can send
 * editor commands itself. The form passes typed characters and keys to that session. After each
 * change, RefreshFilter reads the text between the session start and the caret, runs a search,
 * rebuilds the per-kind toggle buttons and resizes the window. A change of selection wakes a
 * background thread that resolves item descriptions through a locked cache and hands them back to
 * the UI thread for display. Hiding the form ends the session: it saves the toolbar preferences,
 * removes the command filter and dismisses the completion set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.OLE.Interop;
using System.Runtime.InteropServices;

/// <summary>
/// The form that displays a list of suggestions for identifiers.
/// </summary>
/// <exclude />
internal class SmartSuggestionListForm : DisplayHelper
{
    #region P/Invoke

    /// <summary>
    /// Converts a point from the client coordinates of the given window to screen coordinates,
    /// rewriting the point in place.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError=false, ExactSpelling=true )]
    static extern bool ClientToScreen(IntPtr hwnd, ref Point lpPoint);

    /// <summary>
    /// Attaches a named property to a window handle; OnHandleCreated uses it to set
    /// ScrollbarThemeModeProperty on this form.
    /// </summary>
    [DllImport("User32", SetLastError = false, ExactSpelling = false, CharSet = CharSet.Unicode)]
    static extern IntPtr SetProp(IntPtr hWnd, string lpString, IntPtr hData);

    /// <summary>
    /// Take the caret position and return a screen point for the top of that caret in the active view
    /// </summary>
    public static Point GetCaretScreenPoint(IVsTextView view)
    {
        // Determine the row and col of the caret 
        int row;
        int col;
        // ThrowOnFailure turns a failed HRESULT into an exception, so callers get an exception
        // instead of a point built from unset values.
        ErrorHandler.ThrowOnFailure(view.GetCaretPos(out row, out col));

        // Retrieve the pixel coordinates of the point
        POINT[] points = new POINT[1];
        // Fills points[0] with the pixel position of the caret's character, in the client
        // coordinates of the view's window.
        ErrorHandler.ThrowOnFailure(view.GetPointOfLineColumn(row, col, points));

        // Convert to screen coords.
        IntPtr hWndPoint = view.GetWindowHandle();
        Point screenPos = new Point(points[0].x, points[0].y);
        // The Boolean result is ignored, so if the conversion fails the caller receives the
        // client-relative point unchanged.
        SmartSuggestionListForm.ClientToScreen(hWndPoint, ref screenPos);
        return screenPos;
    }
    #endregion

    /// <summary>
    /// First function-key slot free for the per-kind type buttons; the constructor sets it to 4
    /// after the four fixed buttons take F1 to F4, so type buttons start at F5.
    /// </summary>
    readonly int firstTypeButtonIndex;

    /// <summary>
    /// Created with the form and disposed and set to null in OnClosed, which is why
    /// UpdateTipPosition checks it for null.
    /// </summary>
    TipHost tipHost = new TipHost();
    void OnListDoubleClick(object sender, EventArgs e)
    {
        // A double-click behaves like pressing Enter: the character goes through HandleCharacter,
        // which commits the selected item.
        ProcessDialogChar('\r');
    }

    /// <summary>
    /// Property name set with a value of 1 on the form's window handle when the handle is created.
    /// </summary>
    const string ScrollbarThemeModeProperty = "VisualStudio.ScrollbarThemeMode";

    /// <summary>
    /// Kind mask reported by the previous search; RefreshFilter rebuilds the type buttons when a
    /// new search reports a different mask.
    /// </summary>
    int lastTypeMask;
    DescriptionWindow descriptionWindow;
    /// <summary>
    /// Null whenever the form is hidden. Handlers copy it into a local first, because
    /// OnVisibleChanged clears it and the tooltip thread reads it too.
    /// </summary>
    CompletionSession activeSession;
    /// <summary>
    /// Width last applied by RepositionWindow; OnShown applies it again after the form appears.
    /// </summary>
    int lastWidth;
    /// <summary>
    /// ShowSession resets this to false so the next RefreshFilter rebuilds the type buttons. It is
    /// also passed to UpdateFilter as useRequestMask, so the session's saved mask is used until the
    /// buttons exist.
    /// </summary>
    bool typeButtonsCreated;
    /// <summary>
    /// Both fields are read and written only under syncRoot. The thread reference is non-null only
    /// while a worker is running; the pending flag tells that worker to make another pass.
    /// </summary>
    System.Threading.Thread tooltipThread;
    bool tooltipUpdatePending;
    readonly CppLanguageEngine engine;

    public void ApplyAppearance(AppearanceOptions a)
    {
        // Each appearance value is applied only when it is set; a null font or Color.Empty leaves
        // the current look in place.
        if (a.WindowFont != null) { this.Font = a.WindowFont; descriptionWindow.Font = a.WindowFont; }
        if (a.Lines != Color.Empty) { suggestionListControl1.BorderColor = a.Lines; }
        if (a.Tips != Color.Empty) { suggestionListControl1.BorderColorSelected = a.Tips; }
        // The chained assignment gives the form and the toolbar the same background colour.
        if (a.WindowBackground != Color.Empty) { this.BackColor = tsNormalCodeBar.BackColor = a.WindowBackground; }
        if (a.WindowForeground != Color.Empty) { this.ForeColor = a.WindowForeground; }
        if (a.InfoTipBackground != Color.Empty) { descriptionWindow.BackColor = a.InfoTipBackground; }
        if (a.InfoTipForeground != Color.Empty) { descriptionWindow.ForeColor = a.InfoTipForeground; }
        if (a.InfoTipAccent != Color.Empty) { descriptionWindow.AccentColor = a.InfoTipAccent; }
        if (a.InfoTipBorder != Color.Empty) { descriptionWindow.HighlightColor = a.InfoTipBorder; }
    }

    /// <summary>
    /// A wrapper around a quick info tip window.
    /// </summary>
    private class TipHost : IDisposable
    {
        /// <summary>
        /// Every TipHost owns a single ToolTipWindow for its lifetime, until Dispose releases it.
        /// </summary>
        public TipHost()
        {
            tipWindow = new ToolTipWindow(1);
        }

        /// <summary>
        /// Shows the quick info tip at the specified position.
        /// </summary>
        /// <param name="left">The new quick info left.</param>
        /// <param name="top">The new quick info top.</param>
        /// <param name="height">The height of the display region for the tip window.</param>
        public void Show(int left, int top, int height)
        {
            Point point = new Point(left, top);
            // The window height is set before ShowAt, and the same height is also passed to
            // ShowAt.
            this.tipWindow.Height = height;
            this.tipWindow.ShowAt(point.X, point.Y, height);
        }

        /// <summary>
        /// Hides the quick info tip.
        /// </summary>
        public void Hide()
        {
            tipWindow.HideWindow();
        }

        public void Dispose()
        {
            // Calling Dispose more than once is harmless, because the window reference is cleared
            // after the first call.
            if (tipWindow != null)
            {
                tipWindow.Dispose();
                tipWindow = null;
            }
        }

        /// <summary>
        /// Quick info object.
        /// </summary>
        private ToolTipWindow tipWindow;
    }

    /// <summary>
    /// Represents a single session of code completion.
    /// </summary>
    private class CompletionSession : CompletionResult, IDisposable, IOleCommandTarget
    {
        /// <summary>
        /// Initializes a new instance of the CompletionSession class with the specified parameters.
        /// </summary>
        /// <param name="textView">The view where the code completion session is started.</param>
        /// <param name="completionSet">The completion set that owns this code completion session.</param>
        /// <param name="point">The point where the completion session has been activated.</param>
        /// <param name="lineHeight">The vertical offset between the activation point and the list.</param>
        /// <param name="source">The completion source.</param>
        /// <param name="imageList">The icon list used to display icons.</param>
        /// <param name="initialResult">Initial search result for the session.</param>
        /// <param name="startLine">The line where the completion session started.</param>
        /// <param name="startColumn">The start column of the completion session.</param>
        public CompletionSession(IVsTextView textView, IVsCompletionSet completionSet,
            Point point,
            int lineHeight, CompletionSourceBase source, ImageList imageList, CompletionSourceBase.SearchResult initialResult, int startLine, int startColumn)
        {
            this.startLine = startLine;
            this.startColumn = startColumn;
            this.textView = textView;
            this.completionSet = completionSet;
            this.source = source;
            this.imageList = imageList;
            anchorPoint = point;
            this.currentResult = initialResult;
            this.lineHeight = lineHeight;
            // The kind mask starts from the source's SelectedIndex. SavePreferences writes it
            // back, so the next session starts with the same kind toggles.
            this.filterFlags = source.SelectedIndex;
            IOleCommandTarget oldTarget;
            // Inserts this session at the front of the view's command chain. The returned previous
            // target receives every forwarded command and every command the session sends itself,
            // until Dispose removes the filter.
            textView.AddCommandFilter(this, out oldTarget);
            nextCommandTarget = oldTarget;
        }

        public IVsTextView TextView
        {
            get
            {
                return textView;
            }
        }

        public ImageList ImageList
        {
            get
            {
                return this.imageList;
            }
        }

        public EngineLogger.ILogScope Logger
        {
            get
            {
                return source.Logger;
            }
        }

        /// <summary>
        /// Removes the command filter on every call. The commit notification and Dismiss run only
        /// once, guarded by isDisposed.
        /// </summary>
        public void Dispose()
        {
            textView.RemoveCommandFilter(this);
            if (!isDisposed)
            {
                isDisposed = true;
                if (committed)
                {
                    // The commit-complete notification is sent only after a commit, and only when
                    // the completion set also implements IVsCompletionSetEx.
                    IVsCompletionSetEx completionSetEx = completionSet as IVsCompletionSetEx;
                    if (completionSetEx != null)
                    {
                        completionSetEx.OnCommitComplete();
                    }
                }
                completionSet.Dismiss();
            }
        }

        /// <summary>
        /// Returns the completion source index for a visible item (its index in the filtered and sorted collection)
        /// </summary>
        /// <param name="visibleIndex">An index in the filtered and sorted list of items</param>
        /// <returns>The index of the same item in the completion source</returns>
        public int MapSortedIndex(int visibleIndex)
        {
            // With no filtered matches, visible indices are the source indices, and -1 (no
            // selection) passes through unchanged. For example, with Matches [{Index 7}, {Index
            // 2}], visible index 1 maps to source index 2.
            if (currentResult.Matches == null || visibleIndex == -1)
            {
                return visibleIndex;
            }
            // Any other out-of-range index throws, instead of reading past the match list.
            if (visibleIndex < 0 || visibleIndex >= currentResult.Matches.Count)
            {
                throw new ArgumentException("Unexpected index " + visibleIndex + " for a sorted index collection of " + currentResult.Matches.Count + " elements.");
            }
            return currentResult.Matches[visibleIndex].Index;
        }

        public Size ComputeSize(Font boldFont, Font normalFont)
        {
            // The number of items to measure is the filtered match count when there is one, and
            // the source's full item count otherwise.
            int amountOfItems = source.ItemCount;
            if (currentResult.Matches != null)
            {
                amountOfItems = currentResult.Matches.Count;
            }
            // Both maximums start at 1, so an empty list still gives a 1x1 size.
            int maxWidth = 1;
            int maxHeight = 1;
            using (source.Logger.TrackOperation("Computing maximum text length for {0} items", amountOfItems))
            {
                // Above 250 items, strings are not all measured. Items are bucketed by sort length
                // and only the longest candidates are measured, trading exactness for speed on
                // large lists.
                if (amountOfItems > MaxMeasuredItems)
                {
                    TopItemBuckets nameFragments = new TopItemBuckets();
                    TopItemBuckets typeFragments = new TopItemBuckets();
                    for (int n = 0; n < amountOfItems; n++)
                    {
                        int index = MapSortedIndex(n);
                        // Items that are not inherited are drawn bold, so they are collected apart
                        // from inherited items, which use the normal font.
                        bool bold = !source.IsItemInherited(index);
                        int length = source.GetItemSortLength(index);
                        if (bold)
                        {
                            nameFragments.Add(index, length);
                        }
                        else
                        {
                            typeFragments.Add(index, length);
                        }
                    }
                    source.Logger.LogInfoFormat("Computing completion view width based on ~{0} longest items", MaxMeasuredItems);
                    int indexOfTheMostWide = -1;
                    int n_checked = 0;
                    using (Graphics tmpg = Graphics.FromHwnd(this.textView.GetWindowHandle()))
                    {
                        int maxLength = 0;
                        // Inherited items are measured first in the normal font, longest first, up
                        // to about 250 of them; maxLength ends up as the largest sort length among
                        // them.
                        foreach (TopItemBuckets.BucketNode nameItems in typeFragments.TakeTop(MaxMeasuredItems))
                        {
                            int our = nameItems.Index;
                            maxLength = Math.Max(maxLength, nameItems.Score);
                            string itemText = source.GetItemSortText(our);
                            SizeF textSize = tmpg.MeasureString(itemText, normalFont, new PointF(0, 0), StringFormat.GenericTypographic);
                            // Casting to int truncates the measured width, so 1 is added to round
                            // up and avoid clipping the last pixel.
                            int width = (int)textSize.Width + 1;
                            if (width > maxWidth)
                            {
                                maxWidth = width;
                                indexOfTheMostWide = our;
                            }
                            maxHeight = Math.Max((int)textSize.Height + 1, maxHeight); // Use max to find the largest height
                            ++n_checked;
                        }
                        foreach (TopItemBuckets.BucketNode nameItems in nameFragments.TakeTop(MaxMeasuredItems))
                        {
                            // Bold items shorter than a fifth of the longest inherited item are
                            // skipped. For example, if maxLength is 60 the limit is 12, so a bold
                            // item of sort length 11 is not measured.
                            if (nameItems.Score >= maxLength / 5)
                            {
                                int our = nameItems.Index;
                                string itemText = source.GetItemSortText(our);
                                SizeF textSize = tmpg.MeasureString(itemText, boldFont, new PointF(0, 0), StringFormat.GenericTypographic);
                                int width = (int)textSize.Width + 1;
                                if (width > maxWidth)
                                {
                                    maxWidth = width;
                                    indexOfTheMostWide = our;
                                }
                                maxHeight = Math.Max((int)textSize.Height + 1, maxHeight); // Use max to find the largest height
                                ++n_checked;
                            }
                        }
                    }
                    // The logger's IsDisabled check comes first, so GetItemSortText is not called
                    // just to build a message that would be dropped.
                    if (indexOfTheMostWide != -1 && !source.Logger.IsDisabled) source.Logger.LogInfoFormat("The most wide completion string: {0} ({1}x{2} pixels) based on checking {3} items", source.GetItemSortText(indexOfTheMostWide), maxWidth, maxHeight, n_checked);
                }
                else
                {
                    // Small lists are measured in full, each item in the font it will be drawn
                    // with.
                    using (Graphics tmpg = Graphics.FromHwnd(this.textView.GetWindowHandle()))
                    {
                        for (int n = 0; n < amountOfItems; n++)
                        {
                            int our = MapSortedIndex(n);
                            string itemText = source.GetItemSortText(our);
                            bool bold = !source.IsItemInherited(our);
                            SizeF textSize = tmpg.MeasureString(itemText, bold ? boldFont : normalFont, new PointF(0, 0), StringFormat.GenericTypographic);
                            maxWidth = Math.Max((int)textSize.Width + 1, maxWidth); // Use max to find the largest width
                            maxHeight = Math.Max((int)textSize.Height + 1, maxHeight); // Use max to find the largest height
                        }
                    }
                }

                return new Size(maxWidth, maxHeight);
            }
        }

        /// <summary>
        /// Commands routed through the view pass to the next target unchanged. The session sits in
        /// the chain so that it holds that target, which SendSyntheticChar and TranslateKey use to
        /// issue commands below it.
        /// </summary>
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            Guid group = pguidCmdGroup;
            return nextCommandTarget.Exec(ref group, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            Guid group = pguidCmdGroup;
            return nextCommandTarget.QueryStatus(ref group, cCmds, prgCmds, pCmdText);
        }

        /// <summary>
        /// Computes the location where the suggestion list should be positioned.
        /// </summary>
        /// <param name="displayRectangle">The current display rectangle of the pop-up.</param>
        /// <param name="list">The suggestion list control.</param>
        /// <param name="minimumWidth">The minimum width of the pop-up.</param>
        /// <param name="toolbarHeight">The height of the toolbar below the list.</param>
        /// <returns>The rectangle where the pop-up form needs to be displayed.</returns>
        public Rectangle ComputeBounds(Rectangle displayRectangle, SuggestionListControl list, int minimumWidth, int toolbarHeight)
        {
            // Measures the widest and tallest item text. The list control then turns that into a
            // list size for the current item count and icon list.
            Size maximumSize = ComputeSize(list.BoldFont, list.Font);
            Size fittedSize = list.GetFittedSize(maximumSize, currentResult.Matches == null ? source.ItemCount : currentResult.Matches.Count, 10, imageList);
            // The width is at least minimumWidth, which RepositionWindow sets to the toolbar
            // buttons' width, plus a border on each side; the height also gets both borders.
            Size size = new Size(
                Math.Max(fittedSize.Width, minimumWidth) + SystemInformation.BorderSize.Width * 2,
                fittedSize.Height + SystemInformation.BorderSize.Height * 2);

            size.Height += toolbarHeight;

            // Any failure while finding the screen leaves the position that was passed in; the
            // computed size is still applied below.
            try
            {
                Screen screen = Screen.FromPoint(anchorPoint);
                if (screen != null)
                {
                    // The list goes below the caret line when it fits in the screen's working
                    // area, and above the anchor otherwise. For example, with anchor Y 900, line
                    // height 16, height 300 and working-area bottom 1040, 1216 exceeds 1040, so Y
                    // becomes 600.
                    if (this.anchorPoint.Y + this.lineHeight + size.Height <= screen.WorkingArea.Bottom)
                    {
                        displayRectangle.Y = this.anchorPoint.Y + this.lineHeight;
                    }
                    else
                    {
                        displayRectangle.Y = anchorPoint.Y - size.Height;
                    }
                    // The left edge is moved left by one icon width plus a border, then clamped to
                    // the working area's left edge.
                    int location = anchorPoint.X - imageList.ImageSize.Width - SystemInformation.BorderSize.Width;
                    if (location < screen.WorkingArea.Left)
                    {
                        location = screen.WorkingArea.Left;
                    }
                    int attempts = 0;
                    // At most two corrections are made. When the left edge is in the right half of
                    // the working area, the window slides left to end at the right edge; otherwise
                    // it is narrowed. For example, with a 0 to 1920 area, location 1500 and width
                    // 600, location becomes 1320; with location 200 and width 2000, the width
                    // becomes 1720.
                    while (location + size.Width > screen.WorkingArea.Right && attempts++ < 2)
                    {
                        if (location >= (screen.WorkingArea.Left + screen.WorkingArea.Right) / 2)
                        {
                            location = Math.Max(screen.WorkingArea.Left, screen.WorkingArea.Right - size.Width);
                        }
                        else
                        {
                            size.Width = screen.WorkingArea.Right - location;
                        }
                    }
                    displayRectangle.X = location;
                }
            }
            catch
            {
            }

            displayRectangle.Width = size.Width;
            displayRectangle.Height = size.Height;

            return displayRectangle;
        }

        /// <summary>
        /// Sends a character to the editor as if it was typed by the user.
        /// </summary>
        /// <param name="c">Character to send.</param>
        /// <param name="ignore">Set to true if a backspace moved the caret before the start of the session.</param>
        public void SendSyntheticChar(char c, ref bool ignore)
        {
            // Backspace and delete issue a command to the next target and never reach the
            // typed-character path below.
            Guid guid = VsMenus.guidStandardCommandSet2K;
            switch (c)
            {
                case '\b':
                case '\x007f':
                    nextCommandTarget.Exec(ref guid, 2u, 0u, IntPtr.Zero, IntPtr.Zero);
                    int row;
                    int col;
                    // Sets ignore when the caret cannot be read, has left the start line, or has
                    // moved before the start column. HandleCharacter passes this out as the flag
                    // that closes the form.
                    if (ErrorHandler.Failed(textView.GetCaretPos(out row, out col)) || row != this.startLine || col < this.startColumn)
                    {
                        ignore = true;
                    }
                    return;
                case '\n':
                case '\r':
                    // Carriage return and newline issue a command and then fall through to the
                    // control-character check, which logs them and returns, so they are never sent
                    // as typed characters.
                    nextCommandTarget.Exec(ref guid, 3u, 0u, IntPtr.Zero, IntPtr.Zero);
                    break;
            }
            // Every character below a space, such as a tab, reaches this point only to be logged
            // and dropped.
            if (c < '\u0020')
            {
                source.Logger.LogWarningFormat("Ignoring invalid synthesized char :0x{0:x}", (int)c);
                return;
            }
            // The character is packed into a native VARIANT buffer and passed as the command's
            // input argument; the using block frees the buffer after Exec returns.
            using (var v = new NativeVariantBuffer())
            {
                source.Logger.LogInfoFormat("Synthesized char event: {0} (0x{1:x})", c, (int)c);
                Marshal.GetNativeVariantForObject(c, v.Pointer);
                nextCommandTarget.Exec(ref guid, 1, 0u, v.Pointer, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Translates a key pressed by the user into an editor command and forwards it to the view.
        /// </summary>
        /// <param name="key">key pressed.</param>
        /// <param name="commit">True if the key has been handled.</param>
        /// <param name="copyToBuffer">True if the completion window should be closed.</param>
        /// <param name="updateImmediately">True if the tip position should be updated.</param>
        public void TranslateKey(System.Windows.Forms.Keys key, out bool commit, out bool copyToBuffer, out bool updateImmediately)
        {
            // ProcessDialogKey reads commit as "key consumed" and copyToBuffer as "close the
            // form". The defaults mean the key is not consumed, the form stays open and the tip is
            // not moved.
            copyToBuffer = false;
            commit = false;
            updateImmediately = false;
            // The Shift state is kept in numberToFilter and the Control state in
            // useBanishedFilter, before the modifiers are stripped so the switch sees the bare
            // key; Alt is dropped.
            bool numberToFilter = (key & Keys.Shift) != 0;
            bool useBanishedFilter = (key & Keys.Control) != 0;
            key &= ~(Keys.Shift | Keys.Control | Keys.Alt);
            VSConstants.VSStd2KCmdID command;
            switch (key)
            {
                // Escape closes the form but is reported as not consumed.
                case Keys.Escape:
                    copyToBuffer = true;
                    commit = false;
                    return;
                case Keys.Delete:
                    commit = true;
                    command = VSConstants.VSStd2KCmdID.DELETE;
                    copyToBuffer = true;
                    break;
                case Keys.Insert:
                    commit = true;
                    command = VSConstants.VSStd2KCmdID.TOGGLE_OVERTYPE_MODE;
                    copyToBuffer = true;
                    break;
                // Left moves the caret and closes the form. Plain Left maps to LEFT, Ctrl to
                // WORDPREV, Shift to LEFT_EXT and Ctrl+Shift to WORDPREV_EXT; Right below mirrors
                // this.
                case Keys.Left:
                    commit = true;
                    if (!numberToFilter && !useBanishedFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.LEFT;
                    }
                    else if (!numberToFilter & useBanishedFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.WORDPREV;
                    }
                    else if (numberToFilter && !useBanishedFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.LEFT_EXT;
                    }
                    else
                    {
                        command = VSConstants.VSStd2KCmdID.WORDPREV_EXT;
                    }
                    copyToBuffer = true;
                    break;
                // Up is not consumed and does not close the form, so normal key processing passes
                // it on to the focused list. Down and other unlisted keys take the default case
                // below and are treated the same way.
                case Keys.Up:
                    return;
                case Keys.Right:
                    commit = true;
                    if (!numberToFilter && !useBanishedFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.RIGHT;
                    }
                    else if (!numberToFilter & useBanishedFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.WORDNEXT;
                    }
                    else if (numberToFilter && !useBanishedFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.RIGHT_EXT;
                    }
                    else
                    {
                        command = VSConstants.VSStd2KCmdID.WORDNEXT_EXT;
                    }
                    copyToBuffer = true;
                    break;
                case Keys.Home:
                    // Plain Home returns without closing the form and is not consumed. Shift maps
                    // to BOL_EXT, Ctrl+Shift to HOME_EXT and Ctrl to HOME, each of which closes
                    // the form; End below follows the same pattern.
                    if (!useBanishedFilter && numberToFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.BOL_EXT;
                    }
                    else if (useBanishedFilter && numberToFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.HOME_EXT;
                    }
                    else if (useBanishedFilter && !numberToFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.HOME;
                    }
                    else
                    {
                        return;
                    }
                    copyToBuffer = true;
                    break;
                case Keys.End:
                    if (!useBanishedFilter && numberToFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.EOL_EXT;
                    }
                    else if (useBanishedFilter && numberToFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.END_EXT;
                    }
                    else if (useBanishedFilter && !numberToFilter)
                    {
                        command = VSConstants.VSStd2KCmdID.END;
                    }
                    else
                    {
                        return;
                    }
                    copyToBuffer = true;
                    break;
                case Keys.Z:
                    // Ctrl+Z sends Undo and Ctrl+Shift+Z sends Redo through the standard 97
                    // command set. A plain Z is not consumed, so it can arrive as a typed
                    // character.
                    if (useBanishedFilter)
                    {
                        commit = true;
                        Guid standardCommandSet97 = VsMenus.guidStandardCommandSet97;
                        this.nextCommandTarget.Exec(ref standardCommandSet97, (uint)(numberToFilter ? VSConstants.VSStd97CmdID.Redo : VSConstants.VSStd97CmdID.Undo), 0u, IntPtr.Zero, IntPtr.Zero);
                        int tmp;
                        int col;
                        // If undo or redo moved the caret outside the session's span, the form
                        // closes; otherwise it stays open and the tip is moved.
                        if (ErrorHandler.Failed(this.textView.GetCaretPos(out tmp, out col)) || tmp != this.startLine || col < this.startColumn)
                        {
                            copyToBuffer = true;
                            return;
                        }
                        updateImmediately = true;
                    }
                    return;
                default:
                    return;
            }
            // Shared tail for every case that chose a command: the key is consumed and the command
            // goes to the next target.
            commit = true;
            Guid sig = VsMenus.guidStandardCommandSet2K;
            this.nextCommandTarget.Exec(ref sig, (uint)command, 0u, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the text between the position where the completion session was started and the caret.
        /// </summary>
        /// <returns>The filter string used for the current code completion session.</returns>
        public string GetFilterText()
        {
            int line;
            int col;
            ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out line, out col));

            // Returns an empty string when the caret is still at the start, without reading from
            // the view.
            if ((line == startLine) && (col == startColumn))
            {
                return "";
            }

            string text;
            // The text from the session start to the caret is the filter text for the search.
            ErrorHandler.ThrowOnFailure(textView.GetTextStream(startLine, startColumn, line, col, out text));
            source.Logger.LogInfo(string.Format("Updated filter for ({0},{1})-({2},{3}): '{4}' ({5} characters)", startLine, startColumn, line, col, text, text == null ? null : (int?)text.Length));
            return text;
        }

        /// <summary>
        /// Runs the search with the given request and reports whether the displayed list needs to be updated.
        /// </summary>
        /// <param name="filterMode">The search request.</param>
        /// <param name="useRequestMask">Whether the request's own type mask should be used instead of the session's filter flags.</param>
        /// <param name="updateRequired">Whether the list of matches has changed.</param>
        /// <param name="hit">The mask of item kinds found by the search.</param>
        /// <param name="f3">The index of the item to select, or -1.</param>
        /// <param name="isHighPri">Whether the selected item is an exact match.</param>
        public void UpdateFilter(CompletionSourceBase.SearchResult.SearchRequest filterMode, bool useRequestMask, out bool updateRequired, out int hit, out int f3, out bool isHighPri)
        {
            GetFilterText();
            // Until the type buttons exist, the session's own kind mask replaces the mask in the
            // request; after that, the form's AllowedTypeMask is used.
            if (!useRequestMask)
            {
                filterMode.AllowedMask = this.filterFlags;
            }
            // A zero mask would allow nothing, so it becomes -1, with every bit set, meaning every
            // kind is allowed.
            if (filterMode.AllowedMask == 0)
            {
                filterMode.AllowedMask = -1;
            }
            // The search runs again only when there are no matches yet or when the request differs
            // from the one behind the current result.
            if (this.currentResult.Matches == null || !this.currentResult.Request.Equals(filterMode))
            {
                this.currentResult = source.Search(filterMode);
            }
            updateRequired = false;
            // The list must be updated when either result has no matches, when the counts differ,
            // or when any match differs position by position from the previous result.
            if (this.currentResult.Matches == null || previousResult.Matches == null || this.currentResult.Matches.Count != previousResult.Matches.Count)
            {
                updateRequired = true;
            }
            else
            {
                for (int n = 0; n < this.currentResult.Matches.Count; n++)
                {
                    if (!previousResult.Matches[n].Equals(this.currentResult.Matches[n]))
                    {
                        updateRequired = true;
                        break;
                    }
                }
            }
            hit = this.currentResult.FlagMask;
            previousResult = this.currentResult;
            // A main index outside the match list means nothing is selected and there is no exact
            // match.
            if (this.currentResult.Matches == null || this.currentResult.MainIndex < 0 || this.currentResult.MainIndex >= this.currentResult.Matches.Count)
            {
                f3 = -1;
                isHighPri = false;
                return;
            }
            f3 = this.currentResult.MainIndex;
            isHighPri = !this.currentResult.IsLooseMatch;
        }

        /// <summary>
        /// Gets the number of item kinds that can be filtered.
        /// </summary>
        public int ItemCount
        {
            get
            {
                // RefreshFilter uses this value as the number of kind bits to scan when it builds
                // the type buttons.
                return source.InitialSelection;
            }
        }

        public void GetItemInfo(int index, ref int weight, ref string text, ref bool bold, ref Image icon)
        {
            // Maps the visible row to its source item before reading the text, weight, boldness
            // and icon drawn for that row.
            int subIndex = MapSortedIndex(index);
            text = source.GetItemSortText(subIndex);
            weight = source.GetItemWeight(subIndex);
            bold = !source.IsItemInherited(subIndex);
            icon = source.GetItemImage(subIndex);
        }

        /// <summary>
        /// Called from the tooltip thread. The cache lock covers only the lookup and the store, not
        /// ResolveItemText, so two callers can resolve the same item at the same time and the later
        /// store wins.
        /// </summary>
        public ItemDescription GetCachedItem(int c, bool b)
        {
            var o = itemCache;
            System.Threading.Monitor.Enter(o);
            try
            {
                ItemDescription data;
                if (itemCache.TryGetValue(c, out data))
                {
                    // An entry is reused only if its IsValid matches the requested flag; otherwise
                    // the item is resolved again and the entry replaced.
                    if (data.IsValid == b)
                    {
                        return data;
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(o);
            }
            ItemDescription r;
            r = new ItemDescription
            {
                IsValid = b
            };
            r.DisplayText = this.source.ResolveItemText(c, b, out r.Name, out r.Summary, out r.Handler);
            o = itemCache;
            System.Threading.Monitor.Enter(o);
            try
            {
                itemCache[c] = r;
            }
            finally
            {
                System.Threading.Monitor.Exit(o);
            }
            return r;
        }

        /// <summary>
        /// Handles a typed character: commits the selected item when appropriate and forwards the character to the editor otherwise.
        /// </summary>
        /// <param name="ch">Typed character.</param>
        /// <param name="b">Selected visible index.</param>
        /// <param name="ib">Whether the current selection is only tentative.</param>
        /// <param name="e">Whether the completion window should be closed.</param>
        /// <param name="d">Whether a new line should be sent to the editor after closing.</param>
        internal void HandleCharacter(char ch, int b, bool ib, out bool e, out bool d)
        {
            bool handled = false;
            d = false;
            try
            {
                // Backspace skips the commit attempt and goes straight to SendSyntheticChar.
                if (ch != '\b')
                {
                    string f2 = GetFilterText();
                    string text;
                    // OnCommit receives the filter text, the source index and the typed character.
                    // It also gets 0 when nothing is selected or the selection is tentative, and 1
                    // otherwise.
                    int r1 = this.completionSet.OnCommit(f2, MapSortedIndex(b), b == -1 || ib ? 0 : 1, (ushort)ch, out text);
                    bool r2;
                    switch (ch)
                    {
                        case '\t':
                        case '\r':
                            r2 = true;
                            break;
                        default:
                            r2 = (ch == '\n');
                            break;
                    }
                    // A zero result from OnCommit, or a tab, carriage return or newline, counts as
                    // a commit, and any text the completion set returns is inserted.
                    if (r1 == 0 || r2)
                    {
                        committed = true;
                        if (!string.IsNullOrEmpty(text))
                        {
                            source.InsertText(this.textView, text, false, false);
                        }
                        // Enter on a tentative selection is consumed, and d asks the form to send
                        // a newline after closing. Other commits consume only tab and Enter, so a
                        // committing character such as punctuation still reaches the editor.
                        if (ib && (ch == '\r' || ch == '\n'))
                        {
                            d = true;
                            handled = true;
                        }
                        else
                        {
                            handled = r2;
                        }
                    }
                }
                e = false;
                if (!handled)
                {
                    SendSyntheticChar(ch, ref e);
                }
                // Once the session has committed, every character closes the form, even if
                // SendSyntheticChar did not ask for it.
                if (this.committed)
                {
                    e = true;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the form stays open.
                source.Logger.LogException(ex, "while trying to handle character event in the completion form");
                e = false;
            }
        }

        /// <summary>
        /// Stores the filtering preferences and closes the session.
        /// </summary>
        internal void SavePreferences(bool nonInheritedFirst, bool compatibleFirst, bool filterByText, bool showInaccessible)
        {
            var userSettings = source.ServiceProvider;
            // Writing the kind mask back to SelectedIndex is how the next session's constructor
            // starts with the same kind toggles.
            source.SelectedIndex = filterFlags;

            userSettings.Settings.CodeCompletion.Preferences.PrioritizeNonInherited = nonInheritedFirst;
            userSettings.Settings.CodeCompletion.Preferences.PrioritizeTypeMatch = compatibleFirst;
            userSettings.Settings.CodeCompletion.Preferences.FilterByName = filterByText;
            // The toolbar reports "show inaccessible", while the stored setting is the opposite
            // "hide" flag.
            userSettings.Settings.CodeCompletion.Preferences.HideInaccessibleEntries = !showInaccessible;
            userSettings.Settings.Save();
            // Disposing here removes the command filter and dismisses the completion set, so the
            // session is finished after this call.
            this.Dispose();
        }

        internal void LogLatency()
        {
            // Logs the milliseconds elapsed since the symbol source's timestamp, and only when
            // logging is enabled and the source is a SymbolCompletionItem.
            if (!source.Logger.IsDisabled && source is SymbolCompletionItem) source.Logger.LogInfoFormat("Total code completion latency: {0} msec", (int)(DateTime.Now - (source as SymbolCompletionItem).timestamp).TotalMilliseconds);
        }

        /// <summary>
        /// Gets the vertical offset between the activation point and the list.
        /// </summary>
        public int AnchorIndex
        {
            get
            {
                // Returns the vertical offset between the anchor and the list, which
                // UpdateTipPosition passes as the tip window height.
                return lineHeight;
            }
        }

        /// <summary>
        /// Bucket sort by score that keeps the highest-scoring items without sorting them all. Each
        /// bucket holds a linked list with the newest node first.
        /// </summary>
        private class TopItemBuckets
        {
            public void Add(int index, int score)
            {
                // Scores above 1000 share the top bucket, so very long items are not ranked among
                // themselves.
                int bucket = Math.Min(score, MaxScore);
                buckets[bucket] = new BucketNode()
                {
                    Score = score,
                    Index = index,
                    Next = buckets[bucket]
                };
            }

            /// <summary>
            /// Walks the buckets from 1000 down to 1, so nodes with a score of 0 are never
            /// returned. The top bucket is always returned in full; lower buckets stop once
            /// maxItems nodes have been returned. For example, with a limit of 250, 10 nodes in
            /// bucket 40 and 300 in bucket 30, it returns 10 and then 240.
            /// </summary>
            public IEnumerable<BucketNode> TakeTop(int maxItems)
            {
                int count = 0;
                for (int score = MaxScore; score > 0; score--)
                {
                    for (BucketNode node = buckets[score]; node != null; node = node.Next)
                    {
                        yield return node;
                        if (++count >= maxItems && score != MaxScore)
                        {
                            yield break;
                        }
                    }
                }
            }

            private BucketNode[] buckets = new BucketNode[1001];

            public class BucketNode
            {
                public int Score;
                public int Index;
                public BucketNode Next;
            }

            const int MaxScore = 1000;
        }

        /// <summary>
        /// Holds the description of an item to be displayed next to the list.
        /// </summary>
        public struct ItemDescription
        {
            public string DisplayText;
            public string Name;
            public string Summary;
            public EventHandler Handler;
            /// <summary>
            /// Records the flag the description was resolved with; GetCachedItem reuses the entry
            /// only for the same flag.
            /// </summary>
            public bool IsValid;
        }

        /// <summary>
        /// The view where the code completion session has been started.
        /// </summary>
        private IVsTextView textView;
        /// <summary>
        /// The completion source.
        /// </summary>
        private CompletionSourceBase source;
        /// <summary>
        /// The line where the code completion session was started.
        /// </summary>
        private int startLine;
        /// <summary>
        /// The column where the code completion session was started.
        /// </summary>
        private int startColumn;

        /// <summary>
        /// The command target on which the next command handler should be called when a command to the view is given.
        /// </summary>
        private IOleCommandTarget nextCommandTarget;

        /// <summary>
        /// The completion set that owns this code completion session.
        /// </summary>
        private IVsCompletionSet completionSet;

        /// <summary>
        /// The point at which the code completion session has been opened.
        /// </summary>
        private Point anchorPoint;

        /// <summary>
        /// The icon list used to display icons near the name of an item.
        /// </summary>
        private ImageList imageList;

        /// <summary>
        /// The vertical offset between the activation point and the list.
        /// </summary>
        private int lineHeight;

        /// <summary>
        /// The mask of item kinds selected by the user.
        /// </summary>
        public int filterFlags;

        /// <summary>
        /// Whether this session has committed an item to the buffer.
        /// </summary>
        private bool committed;

        /// <summary>
        /// The current search result.
        /// </summary>
        private CompletionSourceBase.SearchResult currentResult;
        /// <summary>
        /// The result of the previous UpdateFilter call, compared with the new result to decide
        /// whether the list must be redrawn.
        /// </summary>
        private CompletionSourceBase.SearchResult previousResult;

        /// <summary>
        /// Threshold above which ComputeSize measures only the longest candidates, and the number
        /// of candidates it measures per font.
        /// </summary>
        const int MaxMeasuredItems = 250;

        /// <summary>
        /// Item descriptions keyed by source index. The UI thread and the tooltip thread share this
        /// cache, and every access locks the dictionary itself.
        /// </summary>
        private Dictionary<int, ItemDescription> itemCache = new Dictionary<int, ItemDescription>();
        private bool isDisposed;
    }

    public CompletionResult ShowSession(IVsTextView textView, IVsCompletionSet completionSet, Point point, int lineHeight, CompletionSourceBase source, ImageList imageList, CompletionSourceBase.SearchResult initialResult, int startLine, int startColumn)
    {
        // Inside a member context the F1 button orders local variables first, so its label changes
        // to match.
        if ((source is SymbolCompletionItem) && (source as SymbolCompletionItem).isMemberContext)
        {
            tsbtnNonInheritedFirst.Text = "Show local variables first (F1)";
        }
        else
        {
            tsbtnNonInheritedFirst.Text = "Show non-inherited members first (F1)";
        }
        // The session is stored before the form is shown, so the handlers that run during Show can
        // see it.
        CompletionSession session = this.activeSession = new CompletionSession(textView, completionSet, point, lineHeight, source, imageList, initialResult, startLine, startColumn);
        // Forces the next refresh to rebuild the type buttons from this session's saved kind mask.
        this.typeButtonsCreated = false;

        // When the handle does not exist yet, Show creates it and OnHandleCreated performs this
        // first refresh instead.
        if (this.IsHandleCreated)
        {
            this.RefreshFilter();
        }
        base.Show();
        return session;
    }

    private ToolStripButton[] functionKeyButtons = new ToolStripButton[12];
    /// <summary>
    /// Assigns the button to the specified function key index
    /// </summary>
    /// <param name="index">The index to which the button will be assigned</param>
    /// <param name="button">The button that will be assigned</param>
    private void AssignFunctionKey(int index, ToolStripButton button)
    {
        // Indexes beyond F12 are ignored, so a thirteenth button gets no function key and no key
        // suffix.
        if (index < 0 || index >= functionKeyButtons.Length)
        {
            return;
        }
        functionKeyButtons[index] = button;
        button.Text = button.Text + " (F" + (index + 1) + ")";
        // When the button is disposed while it is at this index, remove it:
        EventHandler onDisposed = delegate
        {
            if (ReferenceEquals(functionKeyButtons[index], button))
                functionKeyButtons[index] = null;
        };
        button.Disposed += onDisposed;
    }

    readonly List<ToolStripButton> typeFilterButtons = new List<ToolStripButton>();
    readonly object syncRoot = new object();

    /// <summary>
    /// Constructs an instance of the smart suggestion list form.
    /// </summary>
    /// <param name="service"></param>
    public SmartSuggestionListForm(CppLanguageEngine service)
    {
        InitializeComponent();
        this.engine = service;
        this.descriptionWindow = new DescriptionWindow();

        int index = 0;
        // The four fixed buttons take F1 to F4 in this order, which is the order the text in
        // ShowSession assumes for F1.
        AssignFunctionKey(index++, tsbtnNonInheritedFirst);
        AssignFunctionKey(index++, tsbtnCompatibleFirst);
        AssignFunctionKey(index++, tsbtnFilter);
        AssignFunctionKey(index++, tsbtnShowInaccessible);
        this.firstTypeButtonIndex = index;
    }

    public bool NonInheritedFirst { get { return tsbtnNonInheritedFirst.Checked; } set { tsbtnNonInheritedFirst.Checked = value; } }
    public bool CompatibleFirst { get { return tsbtnCompatibleFirst.Checked; } set { tsbtnCompatibleFirst.Checked = value; } }
    public bool FilterByText { get { return tsbtnFilter.Checked; } set { tsbtnFilter.Checked = value; } }
    public bool ShowInaccessible { get { return tsbtnShowInaccessible.Checked; } set { tsbtnShowInaccessible.Checked = value; } }

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private SuggestionListControl suggestionListControl1;
    private ToolStrip tsNormalCodeBar;
    private ToolStripButton tsbtnCompatibleFirst;
    private System.Windows.Forms.Timer updateTimer;
    private ToolStripButton tsbtnShowInaccessible;
    private ToolStripButton tsbtnFilter;
    private ToolStripButton tsbtnNonInheritedFirst;
    private ToolStripButton tsbtnSuggestAsYouType;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private int ToolbarButtonsWidth
    {
        get
        {
            // Type buttons are created with the same size as tsbtnFilter, so the item count times
            // that width approximates the toolbar's used width. For example, 5 fixed buttons plus
            // 3 type buttons at 23 pixels gives 184.
            return tsNormalCodeBar.Items.Count * tsbtnFilter.Width;
        }
    }

    /// <summary>
    /// Moves and resizes the window according to the current session.
    /// </summary>
    private void RepositionWindow()
    {
        CompletionSession session = this.activeSession;
        if (session == null)
        {
            return;
        }
        if (!this.IsHandleCreated)
        {
            // Makes sure the window handle exists before the bounds are computed and applied.
            this.CreateHandle();
        }

        // Passing the toolbar buttons' width as the minimum width keeps every button visible.
        Rectangle p = session.ComputeBounds(this.DisplayRectangle, suggestionListControl1, this.ToolbarButtonsWidth, tsNormalCodeBar.Height);

        if (Left != p.Left) Left = p.Left;
        if (Top != p.Top) Top = p.Top;
        // lastWidth is kept in step with the applied width so that OnShown can restore it.
        if (Width != p.Width || lastWidth != p.Width)
        {
            this.Width = lastWidth = p.Width;
        }
        if (Height != p.Height)
        {
            this.Height = p.Height;
        }

        // Realigns the description window with the form's new left and right edges, keeping its
        // own current top.
        this.descriptionWindow.UpdatePosition(Left, Right, this.descriptionWindow.Top, false);
    }

    void OnSuggestAsYouTypeClick(object sender, EventArgs e)
    {
        // This button does not check itself on click, so its state is flipped here, copied into
        // the setting and saved at once.
        this.engine.Settings.CodeCompletion.SuggestNamesWhileTyping = this.tsbtnSuggestAsYouType.Checked = !this.tsbtnSuggestAsYouType.Checked;
        this.engine.Settings.Save();
    }

    private string RefreshFilter()
    {
        CompletionSession session = this.activeSession;
        if (session == null)
        {
            return "";
        }
        string text = session.GetFilterText();
        // The request combines the filter text, the four toolbar toggles and the mask from the
        // type buttons; "show inaccessible" is inverted into a "hide" flag.
        CompletionSourceBase.SearchResult.SearchRequest request = new CompletionSourceBase.SearchResult.SearchRequest(text, this.tsbtnFilter.Checked, !this.tsbtnShowInaccessible.Checked, this.tsbtnNonInheritedFirst.Checked, this.tsbtnCompatibleFirst.Checked, this.AllowedTypeMask);
        bool updateRequired;
        int foundTypeMask;
        int selectedIndex;
        bool isExactMatch;
        session.UpdateFilter(request, typeButtonsCreated, out updateRequired, out foundTypeMask, out selectedIndex, out isExactMatch);
        // The type buttons are rebuilt when the kinds found change or when this is the first
        // refresh of a session. The old buttons are disposed first, which also clears their
        // function-key slots.
        if (foundTypeMask != lastTypeMask || !typeButtonsCreated)
        {
            foreach (ToolStripButton filterButton in this.typeFilterButtons)
            {
                filterButton.Dispose();
            }
            typeFilterButtons.Clear();

            int num2 = 0;
            // Checks each kind bit below ItemCount. For example, found mask 0b101 with ItemCount 3
            // creates buttons for kinds 0 and 2, on F5 and F6, each tagged with its bit number.
            for (int i = session.ItemCount, j = 0; j < i; j++)
            {
                if ((foundTypeMask & (1 << j)) != 0)
                {
                    int imageIndex;
                    string typeName;
                    SymbolCompletionItem.GetIconInfo(j, out imageIndex, out typeName);
                    System.Windows.Forms.ToolStripButton button = new System.Windows.Forms.ToolStripButton
                    {
                        Image = imageIndex == -1 ? null : session.ImageList.Images[imageIndex],
                        Text = "Show " + typeName,
                        DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image,
                        CheckOnClick = true,
                        ImageAlign = ContentAlignment.MiddleCenter,
                        Size = this.tsbtnFilter.Size,
                        Tag = j
                    };
                    // The initial check state comes from the session's kind mask, and it is set
                    // before the CheckedChanged handler is attached, so it does not trigger
                    // OnTypeFilterChanged.
                    if ((session.filterFlags & (1 << j)) != 0)
                    {
                        button.Checked = true;
                    }
                    AssignFunctionKey(this.firstTypeButtonIndex + num2++, button);
                    button.CheckedChanged += new System.EventHandler(this.OnTypeFilterChanged);
                    tsNormalCodeBar.Items.Add(button);
                    typeFilterButtons.Add(button);
                }
            }
            this.lastTypeMask = foundTypeMask;
            // The toolbar width has changed, so the window must be repositioned even if the
            // matches did not change.
            updateRequired = true;
            this.typeButtonsCreated = true;
        }
        if (updateRequired)
        {
            RepositionWindow();
            // Calling OnResize directly reapplies the window region to match the new toolbar
            // width.
            OnResize(null);
        }
        // Applies the search's selection on every refresh; isExactMatch comes from whether the
        // match was loose.
        this.suggestionListControl1.SetSelection(selectedIndex, isExactMatch);
        UpdateTipPosition();
        return text;
    }

    protected override void OnResize(EventArgs a)
    {
        base.OnResize(a);
        if (this.IsHandleCreated)
        {
            int buttonsWidth = this.ToolbarButtonsWidth;
            ToolStrip toolbar = tsNormalCodeBar;
            // The window region is the whole form minus the unused strip to the right of the
            // toolbar buttons. For example, with width 300 and buttons width 184, the part of the
            // toolbar row from x 184 to 300 is cut out.
            Region region = new Region(new Rectangle(0, 0, this.Width, this.Height));
            region.Exclude(new Rectangle(buttonsWidth, toolbar.Top, Width - buttonsWidth, toolbar.Height));
            Region = region;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Restores the width computed before the form was shown.
        base.Width = this.lastWidth;
        this.tsbtnSuggestAsYouType.Checked = this.engine.Settings.CodeCompletion.SuggestNamesWhileTyping;
        this.suggestionListControl1.Focus();
        // Starts the description worker for whatever is selected when the form appears.
        this.OnSelectionChanged(null, null);
        this.UpdateTipPosition();
    }

    private void UpdateTipPosition()
    {
        CompletionSession session = activeSession;
        if (tipHost == null || session == null)
        {
            return;
        }
        Point point = SmartSuggestionListForm.GetCaretScreenPoint(session.TextView);
        // The tip is shown at the caret's screen point, with the session's line offset as its
        // height.
        tipHost.Show(point.X, point.Y, session.AnchorIndex);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        SetProp(this.Handle, SmartSuggestionListForm.ScrollbarThemeModeProperty, new IntPtr(1));
        // First refresh for a session whose form had no handle when ShowSession ran.
        RefreshFilter();
    }

    protected override bool ProcessDialogChar(char c)
    {
        CompletionSession session = this.activeSession;
        if (session == null)
        {
            // Returning true consumes every character, so the list control never receives typed
            // text.
            return true;
        }
        bool close;
        bool sendNewLine;
        session.HandleCharacter(c, this.suggestionListControl1.SelectedIndex, this.suggestionListControl1.IsTentativeSelection, out close, out sendNewLine);
        if (close)
        {
            Hide();
            // The form is hidden first, which ends the session through OnVisibleChanged; the
            // newline is then sent through the session's stored next target.
            if (sendNewLine)
            {
                session.SendSyntheticChar('\n', ref close);
            }
        }
        else
        {
            // An open session refilters, because the typed character changed the text between the
            // start and the caret.
            RefreshFilter();
        }
        return true;
    }

    protected override bool ProcessDialogKey(System.Windows.Forms.Keys r)
    {
        // F1 to F12 toggle the assigned buttons, and the change of check state runs that button's
        // handler. A modifier such as Shift adds high bits, so Shift+F1 falls outside this range
        // and goes to TranslateKey.
        if (r >= Keys.F1 && r <= Keys.F12)
        {
            int index = (int)r - (int)Keys.F1;
            if (index < functionKeyButtons.Length)
            {
                ToolStripButton button = functionKeyButtons[index];
                if (button != null)
                    button.Checked = !button.Checked;
            }
            return true;
        }

        CompletionSession session = this.activeSession;
        if (session == null)
        {
            return true;
        }
        bool handled;
        bool close;
        bool updateTip;
        // TranslateKey's out values arrive in the order consumed, close and move tip.
        session.TranslateKey(r, out handled, out close, out updateTip);
        if (close)
        {
            Hide();
        }
        else if (updateTip)
        {
            UpdateTipPosition();
        }
        return handled;
    }

    protected override void OnDeactivate(EventArgs a)
    {
        base.OnDeactivate(a);
        // Losing activation hides the form, which ends the session.
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (tipHost != null)
        {
            tipHost.Dispose();
            tipHost = null;
        }
        if (descriptionWindow != null)
        {
            descriptionWindow.Dispose();
            descriptionWindow = null;
        }
        base.OnClosed(e);
    }

    private int AllowedTypeMask
    {
        get
        {
            // num collects the bits of checked buttons and num2 the bits of unchecked ones. With
            // nothing checked, every kind is allowed. Otherwise every kind except the unchecked
            // ones is allowed, so kinds without a button stay allowed. For example, kind 0 checked
            // and kind 2 unchecked gives ~4.
            int num = 0;
            int num2 = 0;
            foreach (ToolStripButton current in this.typeFilterButtons)
            {
                if (current.Tag is int)
                {
                    int num3 = 1 << (int)current.Tag;
                    if (current.Checked)
                    {
                        num |= num3;
                    }
                    else
                    {
                        num2 |= num3;
                    }
                }
            }
            if (num == 0)
            {
                return -1;
            }
            return ~num2;
        }
    }

    private void OnTypeFilterChanged(object sender, EventArgs e)
    {
        try
        {
            CompletionSession session = this.activeSession;
            if (session == null)
            {
                return;
            }
            // Keeps the session's kind mask in step with the button's bit, so SavePreferences
            // stores the user's choice.
            int bitIndex = 1 << (int)(sender as ToolStripButton).Tag;
            if ((sender as ToolStripButton).Checked)
                session.filterFlags |= bitIndex;
            else
                session.filterFlags &= ~bitIndex;
        }
        catch { }
        // Runs outside the try, so the list is refiltered even when updating the mask failed.
        RefreshFilter();
    }

    private void OnItemInfoRequested(int index, ref int weight, ref string text, ref bool bold, ref Image image)
    {
        CompletionSession session = this.activeSession;
        if (session != null)
        {
            session.GetItemInfo(index, ref weight, ref text, ref bold, ref image);
        }
    }

    private void TooltipWorker()
    {
        // Loops until no selection change is pending. The thread that OnSelectionChanged starts
        // sees the pending flag set by that same call, so it always makes at least two passes.
        while (true)
        {
            try
            {
                CompletionSession session = this.activeSession;
                if (session != null)
                {
                    int index = -1;
                    // Invoke blocks until the UI thread has read the selection and hidden the old
                    // description, so index is set before it is used below.
                    base.Invoke(new ThreadStart(() =>
                    {
                        try
                        {
                            int selected = this.suggestionListControl1.SelectedIndex;
                            if (selected == -1)
                            {
                                index = -1;
                            }
                            else
                            {
                                index = session.MapSortedIndex(selected);
                            }
                            this.descriptionWindow.HideDescription();
                        }
                        catch { }
                    }));
                    if (index != -1)
                    {
                        // The description is resolved on this background thread through the cache,
                        // then shown on the UI thread without waiting for it.
                        CompletionSession.ItemDescription item = session.GetCachedItem(index, true);
                        base.BeginInvoke(new ThreadStart(() => this.ShowItemDescription(index, item)));
                    }
                }
            }
            catch
            {
                // This method runs asynchronously and a failed description update is not critical.
            }

            object syncObject = this.syncRoot;
            System.Threading.Monitor.Enter(syncObject);
            try
            {
                // Under the lock, a change that arrived during this pass causes another pass.
                // Otherwise the thread reference is cleared before exiting, so the next change
                // starts a new thread.
                if (this.tooltipUpdatePending)
                {
                    this.tooltipUpdatePending = false;
                    continue;
                }
                this.tooltipThread = null;
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
            break;
        }
    }

    private void OnSelectionChanged(object sender, EventArgs a)
    {
        object syncObject = this.syncRoot;
        System.Threading.Monitor.Enter(syncObject);
        try
        {
            // At most one worker runs; while it is running, a change only sets the pending flag.
            if (this.tooltipThread == null)
            {
                this.tooltipThread = new System.Threading.Thread(new ThreadStart(this.TooltipWorker));
                this.tooltipThread.Start();
            }
            this.tooltipUpdatePending = true;
        }
        finally
        {
            System.Threading.Monitor.Exit(syncObject);
        }
    }

    private void ShowItemDescription(int a, CompletionSession.ItemDescription updated)
    {
        try
        {
            // Drops a description that arrived after the selection moved to another item, or after
            // the session ended.
            if (this.suggestionListControl1.SelectedIndex == -1 || a != (this.activeSession?.MapSortedIndex(this.suggestionListControl1.SelectedIndex) ?? -1))
            {
                return;
            }
            if (string.IsNullOrEmpty(updated.DisplayText))
            {
                this.descriptionWindow.HideDescription();
            }
            else
            {
                // The description goes just right of the form, level with the selected row.
                Point minLoc = new Point(this.Right + 1, this.Top + this.suggestionListControl1.GetSelectedTopRelativeLocation());
                // Without both a name and a summary, only the display text is shown.
                if (updated.Name == null || updated.Summary == null)
                {
                    descriptionWindow.ShowDescription(minLoc, this.Left, updated.DisplayText, null, null, null);
                }
                else
                {
                    descriptionWindow.ShowDescription(minLoc, this.Left, updated.DisplayText, updated.Name, updated.Summary, updated.Handler);
                }
            }
        }
        catch { }
    }

    private void OnFilterOptionChanged(object sender, EventArgs e)
    {
        // Before the handle exists, a toggle does not refilter; OnHandleCreated does the first
        // refresh.
        if (this.IsHandleCreated)
        {
            RefreshFilter();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        CompletionSession session = this.activeSession;
        if (!this.Visible)
        {
            // activeSession is cleared before the preferences are saved, so handlers and the
            // tooltip thread see no session while it is being disposed.
            this.activeSession = null;
            if (session != null)
            {
                session.SavePreferences(NonInheritedFirst, CompatibleFirst, FilterByText, ShowInaccessible);
            }
            tipHost.Hide();
            descriptionWindow.HideDescription();
            return;
        }
        if (session != null)
        {
            // Logs the completion latency once the form becomes visible.
            session.LogLatency();
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p1 = base.CreateParams;
            // Adds an extended window style bit to the styles of the base form.
            p1.ExStyle |= 128;
            return p1;
        }
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SmartSuggestionListForm));
        this.tsNormalCodeBar = new System.Windows.Forms.ToolStrip();
        this.tsbtnSuggestAsYouType = new System.Windows.Forms.ToolStripButton();
        this.tsbtnNonInheritedFirst = new System.Windows.Forms.ToolStripButton();
        this.tsbtnCompatibleFirst = new System.Windows.Forms.ToolStripButton();
        this.tsbtnFilter = new System.Windows.Forms.ToolStripButton();
        this.tsbtnShowInaccessible = new System.Windows.Forms.ToolStripButton();
        this.updateTimer = new System.Windows.Forms.Timer(this.components);
        this.suggestionListControl1 = new SuggestionListControl();
        this.tsNormalCodeBar.SuspendLayout();
        this.SuspendLayout();
        // 
        // tsNormalCodeBar
        // 
        this.tsNormalCodeBar.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.tsNormalCodeBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.tsbtnSuggestAsYouType,
        this.tsbtnNonInheritedFirst,
        this.tsbtnCompatibleFirst,
        this.tsbtnFilter,
        this.tsbtnShowInaccessible});
        this.tsNormalCodeBar.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
        this.tsNormalCodeBar.Location = new System.Drawing.Point(0, 246);
        this.tsNormalCodeBar.Name = "tsNormalCodeBar";
        this.tsNormalCodeBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
        this.tsNormalCodeBar.Size = new System.Drawing.Size(395, 23);
        this.tsNormalCodeBar.TabIndex = 1;
        this.tsNormalCodeBar.Text = "toolStrip1";
        // 
        // tsbtnSuggestAsYouType
        // 
        this.tsbtnSuggestAsYouType.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.tsbtnSuggestAsYouType.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnSuggestAsYouType.Image")));
        this.tsbtnSuggestAsYouType.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.tsbtnSuggestAsYouType.Name = "tsbtnSuggestAsYouType";
        this.tsbtnSuggestAsYouType.Size = new System.Drawing.Size(23, 20);
        this.tsbtnSuggestAsYouType.Text = "Suggest names as you type them";
        this.tsbtnSuggestAsYouType.Click += new System.EventHandler(this.OnSuggestAsYouTypeClick);
        // 
        // tsbtnNonInheritedFirst
        // 
        this.tsbtnNonInheritedFirst.CheckOnClick = true;
        this.tsbtnNonInheritedFirst.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.tsbtnNonInheritedFirst.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnNonInheritedFirst.Image")));
        this.tsbtnNonInheritedFirst.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.tsbtnNonInheritedFirst.Name = "tsbtnNonInheritedFirst";
        this.tsbtnNonInheritedFirst.Size = new System.Drawing.Size(23, 20);
        this.tsbtnNonInheritedFirst.Text = "Show non-inherited members first";
        this.tsbtnNonInheritedFirst.CheckedChanged += new System.EventHandler(this.OnFilterOptionChanged);
        // 
        // tsbtnCompatibleFirst
        // 
        this.tsbtnCompatibleFirst.CheckOnClick = true;
        this.tsbtnCompatibleFirst.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.tsbtnCompatibleFirst.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnCompatibleFirst.Image")));
        this.tsbtnCompatibleFirst.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.tsbtnCompatibleFirst.Name = "tsbtnCompatibleFirst";
        this.tsbtnCompatibleFirst.Size = new System.Drawing.Size(23, 20);
        this.tsbtnCompatibleFirst.Text = "Show members with compatible types first";
        this.tsbtnCompatibleFirst.CheckedChanged += new System.EventHandler(this.OnFilterOptionChanged);
        // 
        // tsbtnFilter
        // 
        this.tsbtnFilter.Checked = true;
        this.tsbtnFilter.CheckOnClick = true;
        this.tsbtnFilter.CheckState = System.Windows.Forms.CheckState.Checked;
        this.tsbtnFilter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.tsbtnFilter.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnFilter.Image")));
        this.tsbtnFilter.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.tsbtnFilter.Name = "tsbtnFilter";
        this.tsbtnFilter.Size = new System.Drawing.Size(23, 20);
        this.tsbtnFilter.Text = "Filter suggestions based on typed text";
        this.tsbtnFilter.CheckedChanged += new System.EventHandler(this.OnFilterOptionChanged);
        // 
        // tsbtnShowInaccessible
        // 
        this.tsbtnShowInaccessible.CheckOnClick = true;
        this.tsbtnShowInaccessible.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.tsbtnShowInaccessible.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnShowInaccessible.Image")));
        this.tsbtnShowInaccessible.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.tsbtnShowInaccessible.Name = "tsbtnShowInaccessible";
        this.tsbtnShowInaccessible.Size = new System.Drawing.Size(23, 20);
        this.tsbtnShowInaccessible.Text = "Show inaccessible members";
        this.tsbtnShowInaccessible.CheckedChanged += new System.EventHandler(this.OnFilterOptionChanged);
        // 
        // suggestionListControl1
        // 
        this.suggestionListControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.suggestionListControl1.Location = new System.Drawing.Point(0, 0);
        this.suggestionListControl1.Name = "suggestionListControl1";
        this.suggestionListControl1.Size = new System.Drawing.Size(395, 246);
        this.suggestionListControl1.TabIndex = 0;
        this.suggestionListControl1.TabStop = false;
        this.suggestionListControl1.ItemInfoNeeded += new SuggestionListControl.ItemInfoHandler(this.OnItemInfoRequested);
        this.suggestionListControl1.SelectionChanged += new System.EventHandler(this.OnSelectionChanged);
        this.suggestionListControl1.DoubleClick += new System.EventHandler(this.OnListDoubleClick);
        // 
        // SmartSuggestionListForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.ClientSize = new System.Drawing.Size(395, 269);
        this.Controls.Add(this.suggestionListControl1);
        this.Controls.Add(this.tsNormalCodeBar);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.KeyPreview = true;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "SmartSuggestionListForm";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        this.Text = "SmartSuggestionListForm";
        this.tsNormalCodeBar.ResumeLayout(false);
        this.tsNormalCodeBar.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
