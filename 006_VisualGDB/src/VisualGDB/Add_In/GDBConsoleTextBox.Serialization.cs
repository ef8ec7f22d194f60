using System;
using System.Collections.Generic;

namespace VisualGDB.Add_In
{
    public partial class GDBConsoleTextBox
    {
        /// <summary>
        /// Returns the current contents as the GDB log, so that it can be serialized into the project debug state.
        /// </summary>
        /// <remarks>
        /// The log returned by this function can be passed to ImportContents to have the GDB console window completely
        /// restored.
        /// </remarks>
        public List<GDBLine> ExportContents()
        {
            // Returns a copy, so later appends do not change the exported list.
            lock (_SyncContext)
                return new List<GDBLine>(AllLines);
        }

        /// <summary>
        /// Updates the settings and re-renders the log.
        /// </summary>
        /// <param name="gdbLog">Contects of the log obtained from ExportContents</param>
        public void ImportContents(List<GDBLine> gdbLog)
        {
            lock (_SyncContext)
            {
                AllLines.Clear();
                // A null log simply leaves the console empty.
                if (gdbLog != null)
                    AllLines.AddRange(gdbLog);

                RebuildUnderlyingDocument();
            }
        }

        /// <summary>
        /// Normally, HandleDocumentChanges only scrolls to the end if the end is already visible.
        /// Other updates (e.g. clicking a button that forces a GDB console update) can make the
        /// end invisible, but if we are calling RebuildDocument, we know that GDB just executed a
        /// command, so the console should jump to the end.
        /// </summary>
        public void HandleDocumentChanges(bool forceScrollToEnd)
        {
            lock (_SyncContext)
            {
                ResetLayout();
                // With forceScrollToEnd false, the view scrolls only when auto-scroll is on.
                if (forceScrollToEnd || _AutoScrollToEnd)
                    MoveToLastLine(true);
            }
        }

        /// <summary>
        /// Removes all lines from the text box.
        /// </summary>
        public void ResetContent()
        {
            lock(_SyncContext)
            {
                // Scrolling is not reset here; callers must call HandleDocumentChanges to refresh
                // the view.
                Buffer.Clear();
                SetSelection(false, default(TextBuffer.TextPosition));
                AllLines.Clear();
                EffectiveLines.Clear();
            }
        }
    }
}
