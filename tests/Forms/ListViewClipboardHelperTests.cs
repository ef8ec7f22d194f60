/*
 * Checks that ListViewClipboardHelper.GetListViewHitTestInfo finds the item under the point where
 * a ListView's context menu was opened. It returns null when the menu was never opened or was
 * opened below the last row. The list raises WM_CONTEXTMENU itself, so the test needs no real
 * mouse input.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Forms
{
    public class ListViewClipboardHelperTests
    {
        // Delivers the context-menu message that a right-click at a screen point sends.
        class RightClickableListView : ListView
        {
            public void RightClick(Point client)
            {
                Point screen = PointToScreen(client);
                // lParam packs the screen point with Y in the high 16 bits and X in the low 16.
                // For example (200, 300) gives 300 << 16 | 200 = 19661000.
                var m = Message.Create(Handle, 0x7B /* WM_CONTEXTMENU */, Handle, (IntPtr)((screen.Y << 16) | screen.X));
                WndProc(ref m);
            }
        }

        [Fact]
        public void MenuOpenedOverARowFindsThatRow()
        {
            using (var form = new Form { ClientSize = new Size(300, 200) })
            using (var list = new RightClickableListView { View = View.Details, Dock = DockStyle.Fill })
            using (var menu = new ContextMenuStrip())
            {
                list.Columns.Add("Name", 100);
                list.Columns.Add("Path", 150);
                list.Items.Add(new ListViewItem(new[] { "first", "/a" }));
                list.Items.Add(new ListViewItem(new[] { "second", "/b" }));
                list.ContextMenuStrip = menu;
                form.Controls.Add(list);
                form.Show();
                menu.Items.Add("Copy");
                using (var unopened = new ContextMenuStrip())
                    Assert.Null(ListViewClipboardHelper.GetListViewHitTestInfo(unopened));

                Rectangle row = list.Items[1].Bounds;
                // Five pixels in from the left and two down stays inside the second row's bounds.
                list.RightClick(new Point(row.Left + 5, row.Top + 2));
                var hit = ListViewClipboardHelper.GetListViewHitTestInfo(menu);
                menu.Close();
                Assert.Equal("second", hit.Item.Text);

                // Below the last row, nothing is hit.
                list.RightClick(new Point(5, list.ClientSize.Height - 5));
                Assert.Null(ListViewClipboardHelper.GetListViewHitTestInfo(menu));
                menu.Close();
            }
        }
    }
}
