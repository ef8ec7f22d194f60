/*
 * Adds editor access to a WPF control wrapper: the full text, and scrolling an offset into view,
 * which returns a Rect.
 */
using System.Windows;

namespace VisualGDB.AutoTests
{
    public interface IVsEditControlWrapper : IWPFControlWrapper
    {
        string AllText { get; }
        Rect ScrollPositionIntoView(int offset);
    }
}
