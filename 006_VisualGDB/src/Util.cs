using System.Text;

/// <summary>
/// Text helpers for the makefile writers.
/// </summary>
internal static class Util
{
    /// <summary>
    /// Joins the items of a makefile list with spaces. When <paramref name="maxItemsPerLine"/> is
    /// positive and the list is longer, the value is broken into lines of that many items, each
    /// continued with a backslash and the next one indented by a tab; 0 keeps one line.
    /// </summary>
    public static string EscapeNewlinesIfNeeded(string[] items, int maxItemsPerLine)
    {
        if (items == null)
            return null;
        var result = new StringBuilder();
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0)
            {
                if (maxItemsPerLine > 0 && i % maxItemsPerLine == 0)
                    result.Append(" \\\n\t");
                else
                    result.Append(' ');
            }
            result.Append(items[i]);
        }
        return result.ToString();
    }
}
