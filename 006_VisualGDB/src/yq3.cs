/*
 * Empty base type and a holder exposing KConfig values in one public field.
 */
using VisualGDB.Common_GUI.WPF;

internal abstract class SettingsHolderBase
{
}

internal class ConfigValuesHolder : SettingsHolderBase
{
    public KConfigWithValues Values;
}
