/*
 * Defines an enumeration of two formats, Decimal (0) and HexWithPrefix (1).
 */
namespace VelmeNex.WPF.FilesAndLists
{
    public enum SimpleNumberEditorFormat
    {
        Decimal,
        HexWithPrefix,
    }
}
