/*
 * Wraps a UI automation peer for automated tests. It exposes the peer's name, class name and
 * clickable point, and walks its children and parent. It can also dump the peer tree and invoke
 * pattern methods given an interface index, interface name, method name and arguments.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Diagnostics.Contracts;


namespace VisualGDB.AutoTests
{
	public interface IAutomationPeerWrapper
	{
		string Name { get; }		//Value of the Name property
		string ClassName { get; }	//Value of the ClassName property
		Point ClickablePoint { get; }

		/// <summary>
		/// maxLevel defaults to Int32.MaxValue, so a call without it sets no practical depth limit,
		/// and returnParent defaults to false.
		/// </summary>
		IAutomationPeerWrapper FindChildRecursively(AutomationPeerSearchRequest rq, int maxLevel = Int32.MaxValue, bool returnParent = false);
		IAutomationPeerWrapper[] GetMatchingDirectChildren(AutomationPeerSearchRequest rq);
		IAutomationPeerWrapper[] DirectChildren { get; }
		IAutomationPeerWrapper Parent { get; }

		string DumpPeerTree();
		void InvokePatternMethod(int ifaceIndex, string ifaceName, string methodName, string args);
	}
}
