/*
 * Copies the text of one cell of the ListView row under a context menu to the clipboard.
 * GetListViewHitTestInfo turns the menu's screen position into list view client coordinates and
 * hit-tests there, returning null unless a row with sub-items is found. CopySubItemToClipboard
 * then checks the column index against that row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class ListViewClipboardHelper
{
    public static void CopySubItemToClipboard(ContextMenuStrip menu, int columnIndex)
    {
        if (columnIndex < 0)
        {
            return;
        }
        ListViewHitTestInfo hitTestInfo = ListViewClipboardHelper.GetListViewHitTestInfo(menu);
        // For example, with a row of 3 sub-items, columnIndex 3 returns here and the clipboard is
        // left unchanged.
        if (hitTestInfo == null || hitTestInfo.Item.SubItems.Count <= columnIndex)
        {
            return;
        }
        string text = hitTestInfo.Item.SubItems[columnIndex].Text;
        Clipboard.SetText(text);
    }

    public static ListViewHitTestInfo GetListViewHitTestInfo(ContextMenuStrip menu)
    {
        if (!(menu.SourceControl is ListView))
        {
            return null;
        }
        ListView listView = menu.SourceControl as ListView;
        Point pointScreen = listView.PointToScreen(Point.Empty);
        // Both points are in screen coordinates, so their difference is client coordinates: a menu
        // at (500, 300) over a client origin at (400, 200) tests (100, 100).
        Point point = new Point(menu.Location.X - pointScreen.X, menu.Location.Y - pointScreen.Y);
        ListViewHitTestInfo listViewHitTestInfo = listView.HitTest(point);
        if (listViewHitTestInfo == null || listViewHitTestInfo.Item == null || listViewHitTestInfo.Item.SubItems == null || listViewHitTestInfo.Item.SubItems.Count == 0)
        {
            return null;
        }
        return listViewHitTestInfo;
    }
}
