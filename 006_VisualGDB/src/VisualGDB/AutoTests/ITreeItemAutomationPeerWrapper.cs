/*
 * Extends the automation peer wrapper for tree items with recursive expansion, which reports
 * success as a bool, and with a recursive search by request that returns another tree item
 * wrapper.
 */
using System.Windows.Automation;

namespace VisualGDB.AutoTests
{
    public interface ITreeItemAutomationPeerWrapper : IAutomationPeerWrapper
    {
        bool ExpandRecursively();
        ITreeItemAutomationPeerWrapper LocateItemRecursively(AutomationPeerSearchRequest rq);
    }
}
