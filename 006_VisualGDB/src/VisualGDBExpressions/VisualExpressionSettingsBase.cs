/*
 * Declares an exception with a fixed message saying that the settings are already being edited in
 * a dropdown popup, plus two empty base classes for settings and preferences types.
 */
using System;

namespace VisualGDBExpressions
{
    internal class NamespaceDoc { }
    public class SettingsEditInProgressException : Exception
    {
        public SettingsEditInProgressException() : base("The visual expression settings are already being edited via the dropdown popup") { }
    }

    public class VisualExpressionSettingsBase
    {
        public VisualExpressionSettingsBase() { }
    }

    public class VisualExpressionPreferencesBase
    {
        public VisualExpressionPreferencesBase() { }
    }
}
