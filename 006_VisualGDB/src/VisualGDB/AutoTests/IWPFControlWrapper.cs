/*
 * Wraps a WPF control so tests can walk its tree: down by index or through the array of direct
 * children, up through Parent, or by a recursive search. It can also dump the tree as text or
 * return the control's automation peer.
 */
using System.Windows.Automation;

namespace VisualGDB.AutoTests
{
	public interface IWPFControlWrapper
	{
		int ChildrenCount { get; }
		IWPFControlWrapper GetChild(int index);		
		/// <summary>
		/// With both optional arguments left out, the search depth is unbounded (int.MaxValue) and
		/// returnParentOfMatchingObject is false.
		/// </summary>
		IWPFControlWrapper FindControlRecursively(WPFControlSearchRequest rq, int maxLevel = int.MaxValue, bool returnParentOfMatchingObject = false);

		string DumpControlTree();
		IWPFControlWrapper[] DirectChildren { get; }
		IWPFControlWrapper Parent { get; }
		IAutomationPeerWrapper GetAutomationPeer();
	}
}
