/*
 * User-defined named action lists, starting empty; showing a message after one runs is on by
 * default.
 */
using System.Collections.Generic;

namespace VisualGDB.Backend.Subsystems.Settings
{
    public class CustomShortcutSettings
    {
        public List<VisualGDBProjectHelpers.NamedCustomActionList> Shortcuts = new List<VisualGDBProjectHelpers.NamedCustomActionList>();
        public bool ShowMessageAfterExecuting = true;
    }
}
