/*
 * Wraps WPF automation peers and visual-tree controls so automated tests can search, inspect, dump
 * and drive the IDE's UI. The wrappers' instance properties and methods pass their work to the
 * inherited Run. Each Wrap factory picks a richer subclass when it can: tree items become
 * TreeWrapper and text views become VsEditControl. The recursive searches go breadth-first one
 * level at a time, with an optional depth limit, and return the first match or its parent. The
 * dump methods write indented text trees for diagnosis.
 */
using EnvDTE;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using VisualGDB.AutoTests;
using MeldeTia.Tools;
using System.Windows.Threading;
using static ServiceLocator;

namespace VisualGDB
{
	public class AutomationPeerWrapper : RemotingLeaseBase, IAutomationPeerWrapper
	{
		protected AutomationPeer _Peer;
		public AutomationPeerWrapper(AutomationPeer peer) { _Peer = peer; }

		public string Name => Run(() => _Peer.GetName());
		public string ClassName => Run(() => _Peer.GetClassName());
		public Point ClickablePoint => Run(() => _Peer.GetClickablePoint());
		/// <summary>
		/// A null peer gives null. TreeItem peers get TreeWrapper, so results can be cast to
		/// ITreeItemAutomationPeerWrapper.
		/// </summary>
		public static AutomationPeerWrapper Wrap(AutomationPeer peer)
		{
			if (peer == null)
				return null;

			var type = peer.GetAutomationControlType();
			if (type == AutomationControlType.TreeItem)
				return new TreeWrapper(peer);
			return new AutomationPeerWrapper(peer);
		}

		/// <summary>
		/// The parent is kept next to each queued peer so a search can return the parent of the
		/// match instead of the match.
		/// </summary>
		struct QueuedPeer
		{
			public readonly AutomationPeer Peer;
			public readonly AutomationPeer Parent;

			public QueuedPeer(AutomationPeer peer, AutomationPeer parent)
			{
				Peer = peer;
				Parent = parent;
			}
		}

		/// <summary>
		/// maxLevel counts levels with the root as level 0. With maxLevel 1 only this peer is
		/// tested; with 2 its direct children are tested too. If the root itself matches with
		/// returnParent set, its parent is null and null is returned.
		/// </summary>
		public IAutomationPeerWrapper FindChildRecursively(AutomationPeerSearchRequest rq, int maxLevel = int.MaxValue, bool returnParent = false)
		{
			return Run(() =>
			{
				List<QueuedPeer> currentLevel = new List<QueuedPeer> { new QueuedPeer(_Peer, null) };
				for (int level = 0; level < maxLevel && currentLevel.Count > 0; level++)
				{
					var childLevel = new List<QueuedPeer>();

					foreach (var p in currentLevel)
					{
						if (rq.IsMatch(p.Peer))
							return Wrap(returnParent ? p.Parent : p.Peer);
						// Null child entries are skipped so the next level holds only real peers.
						foreach (var child in p.Peer.GetChildren().EnsureNotNull())
							if (child != null)
								childLevel.Add(new QueuedPeer(child, p.Peer));
					}

					currentLevel = childLevel;
				}
				return null;
			});
		}

		/// <summary>
		/// Looks at direct children only, without recursion. Matches go through Wrap, so tree items
		/// come back as TreeWrapper.
		/// </summary>
		public IAutomationPeerWrapper[] GetMatchingDirectChildren(AutomationPeerSearchRequest rq)
		{
			return Run(() =>
			{
				List<AutomationPeerWrapper> result = new List<AutomationPeerWrapper>();
				foreach (var c in _Peer.GetChildren().EnsureNotNull())
				{
					if (rq.IsMatch(c))
						result.Add(Wrap(c));
				}
				return result.ToArray();
			});
		}

		public string DumpPeerTree()
		{
			return Run(() =>
			{
				var sw = new StringWriter();
				DumpPeerTree(sw, _Peer, "");
				return sw.ToString();
			});
		}

		/// <summary>
		/// Each level adds one "." to the indent. A failure reading name or class becomes a
		/// "&gt;&gt;&gt;" line, and a failure listing children becomes a "***" line, so a partly
		/// broken tree still dumps.
		/// </summary>
		static void DumpPeerTree(StringWriter sw, System.Windows.Automation.Peers.AutomationPeer peer, string indent)
		{
			string line;
			try { line = $"{peer?.GetName()}: {peer?.GetClassName()}"; }
			catch (Exception ex) { line = $">>>{ex}"; }

			sw.WriteLine(indent + line);
			try
			{
				foreach (var c in peer.GetChildren().EnsureNotNull())
					DumpPeerTree(sw, c, indent + ".");
			}
			catch (Exception ex)  { sw.WriteLine(indent + $"***{ex}"); }
		}

		/// <summary>
		/// Invokes a method of a pattern provider by reflection. The interface is found by name on
		/// the provider's type. args is split on commas, so a string argument cannot contain a
		/// comma. Extra arguments are ignored, too few throw, and null args allows only a
		/// parameterless method.
		/// </summary>
		public void InvokePatternMethod(int ifaceIndex, string ifaceName, string methodName, string args)
		{
			Run((ThreadStart)(() =>
			{
				var provider = _Peer.GetPattern((PatternInterface) ifaceIndex) ?? throw new Exception($"Missing {(PatternInterface)ifaceIndex} provider");
				var ifaceInfo = provider.GetType().GetInterface(ifaceName) ?? throw new Exception($"Missing {ifaceName} interface");
				var methodInfo = ifaceInfo.GetMethod(methodName) ?? throw new Exception($"Missing {methodName} method");

				var parameters = methodInfo.GetParameters();
				var args2 = args?.Split(',') ?? new string[0];
				if (args2.Length < parameters.Length)
					throw new Exception($"Expected {parameters.Length} arguments, got {args2.Length}");
				object[] parms = new object[parameters.Length];


				for (int i = 0; i < parameters.Length; i++)
				{
					// Conversion order is enum by name, string as-is, then integer, then double,
					// each passed to ChangeType for the parameter type. For example "3" for a
					// double parameter parses as int 3 and becomes 3.0. "1.5" fails the int parse
					// and becomes 1.5.
					if (parameters[i].ParameterType.IsEnum)
						parms[i] = Enum.Parse(parameters[i].ParameterType, args2[i]);
					else if (parameters[i].ParameterType == typeof(string))
						parms[i] = args2[i];
					else if (int.TryParse(args2[i], out int intVal))
						parms[i] = Convert.ChangeType(intVal, parameters[i].ParameterType);
					else if (double.TryParse(args2[i], out double dblVal))
						parms[i] = Convert.ChangeType(dblVal, parameters[i].ParameterType);
					else
						throw new Exception($"Don't know how to convert {args2[i]} to {parameters[i].ParameterType}");
				}

				methodInfo.Invoke(provider, parms);

			}));
		}

		/// <summary>
		/// The ?. ends the whole chain, so a null child list gives null rather than an empty array.
		/// </summary>
		public IAutomationPeerWrapper[] DirectChildren => Run(() => _Peer.GetChildren()?.Select(Wrap).WhereNotNullArray());

		public IAutomationPeerWrapper Parent => Run(() => Wrap(_Peer.GetParent()));

		public class TreeWrapper : AutomationPeerWrapper, ITreeItemAutomationPeerWrapper
		{
			public TreeWrapper(AutomationPeer peer) : base(peer)
			{
			}

			/// <summary>
			/// Reads ExpandCollapseState through the provider's interface and calls Expand only
			/// when the state text is "Collapsed". It then recurses into the tree-item children the
			/// peer reports at that moment. It returns true if any node in this subtree was
			/// expanded during the call.
			/// </summary>
			public bool ExpandRecursively()
			{
				return Run(() =>
				{
					var xc = _Peer.GetPattern(PatternInterface.ExpandCollapse);
					var xci = xc.GetType().GetInterface("IExpandCollapseProvider");
					var prop = xci.GetProperty("ExpandCollapseState");



					bool expanded = false;
					var value = prop.GetValue(xc, new object[0]);
					if (value?.ToString() == "Collapsed")
					{
						xci.GetMethod("Expand").Invoke(xc, new object[0]);
						expanded = true;
					}


					foreach (var child in _Peer.GetChildren().EnsureNotNull())
						if (child.GetAutomationControlType() == AutomationControlType.TreeItem)
							expanded |= new TreeWrapper(child).ExpandRecursively();

					return expanded;
				});
			}

			/// <summary>
			/// Expands only under the parent's direct tree-item children.
			/// </summary>
			public static bool ExpandAll(AutomationPeerWrapper parent)
			{
				bool hasExpanded = false;
				foreach (var obj in parent.GetMatchingDirectChildren(new AutomationPeerSearchRequest{Type = AutomationControlType.TreeItem}).OfType<TreeWrapper>())
					hasExpanded |= obj.ExpandRecursively();
				return hasExpanded;
			}

			/// <summary>
			/// Unlike FindChildRecursively, this goes depth-first: it tests this item first and
			/// then each TreeItem child's subtree in order. Children of other control types are
			/// neither tested nor descended into.
			/// </summary>
			public ITreeItemAutomationPeerWrapper LocateItemRecursively(AutomationPeerSearchRequest rq)
			{
				return Run(() =>
				{
					if (rq.IsMatch(_Peer))
						return this;

					foreach (var child in _Peer.GetChildren().EnsureNotNull())
					{
						if (child.GetAutomationControlType() == AutomationControlType.TreeItem)
						{
							var cw = new TreeWrapper(child).LocateItemRecursively(rq);
							if (cw != null)
								return cw;
						}
					}
					return null;
				});
			}
		}
	}

	public class WPFControlWrapper : RemotingLeaseBase, IWPFControlWrapper
	{
		private DependencyObject _Control;
		public WPFControlWrapper(DependencyObject control) { _Control = control; }

		public int ChildrenCount => Run(() => VisualTreeHelper.GetChildrenCount(_Control));

		/// <summary>
		/// Builds a WPFControlWrapper directly rather than through Wrap, so a text view child does
		/// not come back as VsEditControl.
		/// </summary>
		public IWPFControlWrapper GetChild(int index)
		{
			return Run(() =>
			{
				var control = VisualTreeHelper.GetChild(_Control, index);
				if (control == null)
					return null;
				return new WPFControlWrapper(control);
			});
		}

		struct QueuedControl
		{
			public readonly DependencyObject Control;
			public readonly DependencyObject Parent;

			public QueuedControl(DependencyObject control, DependencyObject parent)
			{
				Control = control;
				Parent = parent;
			}
		}

		/// <summary>
		/// Same level-by-level search as FindChildRecursively, but over the visual tree. Matches
		/// are wrapped with Wrap, so a matching text view becomes VsEditControl.
		/// </summary>
		public IWPFControlWrapper FindControlRecursively(WPFControlSearchRequest rq, int maxLevel = int.MaxValue, bool returnParentOfMatchingObject = false)
		{
			return Run(() =>
			{
				List<QueuedControl> currentLevel = new List<QueuedControl> { new QueuedControl(_Control, null) };
				for (int level = 0; level < maxLevel && currentLevel.Count > 0; level++)
				{
					var childLevel = new List<QueuedControl>();

					foreach (var p in currentLevel)
					{
						if (rq.IsMatch(p.Control))
							return Wrap(returnParentOfMatchingObject ? p.Parent : p.Control);
						int childCount = VisualTreeHelper.GetChildrenCount(p.Control);
						for (int i = 0; i < childCount; i++)
						{
							var child = VisualTreeHelper.GetChild(p.Control, i);
							if (child != null)
								childLevel.Add(new QueuedControl(child, p.Control));
						}
					}

					currentLevel = childLevel;
				}
				return null;
			});
		}

		public string DumpControlTree()
		{
			return Run(() =>
			{
				var sw = new StringWriter();
				DumpControlTree(sw, _Control, "");
				return sw.ToString();
			});
		}

		/// <summary>
		/// Each line is the type name followed by any AutomationID and Name, for example "TextBox
		/// [Name=x]". Children are indented one "." deeper.
		/// </summary>
		static void DumpControlTree(StringWriter sw, DependencyObject control, string indent)
		{
			string name = AutomationProperties.GetAutomationId(control);
			string name2 = (control as FrameworkElement)?.Name;
			string line = control.GetType().Name;
			if (!string.IsNullOrEmpty(name))
				line += " [AutomationID=" + name + "]";
			if (!string.IsNullOrEmpty(name2))
				line += " [Name=" + name2 + "]";

			sw.WriteLine(indent + line);
			int children = VisualTreeHelper.GetChildrenCount(control);
			for (int i = 0; i < children; i++)
			{
				var child = VisualTreeHelper.GetChild(control, i);
				if (child != null)
					DumpControlTree(sw, child, indent + ".");
			}
		}

		/// <summary>
		/// The array has one slot per visual child. A slot is null where GetChild returned null,
		/// whereas the recursive search skips such children.
		/// </summary>
		public IWPFControlWrapper[] DirectChildren => Run(() =>
		{
			int childCount = VisualTreeHelper.GetChildrenCount(_Control);
			var result = new IWPFControlWrapper[childCount];
			for (int i = 0; i < childCount; i++)
				result[i] = Wrap(VisualTreeHelper.GetChild(_Control, i));
			return result;
		});

		public IWPFControlWrapper Parent => Run(() => Wrap(VisualTreeHelper.GetParent(_Control)));

		/// <summary>
		/// A control that is also an IWpfTextView is wrapped as VsEditControl, keeping both the
		/// control and its view.
		/// </summary>
		public static WPFControlWrapper Wrap(DependencyObject obj)
		{
			if (obj == null)
				return null;
			var editControl = obj as IWpfTextView;
			if (editControl != null)
				return new VsEditControl(obj, editControl);
			return new WPFControlWrapper(obj);
		}

		/// <summary>
		/// Returns null when no automation peer is found for the control.
		/// </summary>
		public IAutomationPeerWrapper GetAutomationPeer()
		{
			return Run(() => AutomationPeerWrapper.Wrap(AutomationPeerSearchRequest.GetPeer(_Control)));
		}

		public class VsEditControl : WPFControlWrapper, IVsEditControlWrapper
		{
			IWpfTextView _View;

			public VsEditControl(DependencyObject control, IWpfTextView view) : base(control)
			{
				_View = view;
			}

			/// <summary>
			/// Returns the text of the buffer's current snapshot at the time of the call.
			/// </summary>
			public string AllText => Run(() =>
			{
				return _View.TextBuffer.CurrentSnapshot.GetText();
			});

			/// <summary>
			/// offset is a character position in the current snapshot. The line holding it is
			/// scrolled to the top first, so its layout line is available for the lookup that
			/// follows.
			/// </summary>
			public Rect ScrollPositionIntoView(int offset)
			{
				return Run(() =>
				{
					_View.DisplayTextLineContainingBufferPosition(new Microsoft.VisualStudio.Text.SnapshotPoint(_View.TextBuffer.CurrentSnapshot, offset), 0, ViewRelativePosition.Top);
					var line = _View.TextViewLines.GetTextViewLineContainingBufferPosition(new Microsoft.VisualStudio.Text.SnapshotPoint(_View.TextBuffer.CurrentSnapshot, offset));
					// TextTop minus ViewportTop gives the line's top relative to the visible area,
					// which PointToScreen turns into screen coordinates. The returned rect spans
					// the line's text width and height.
					var topLeft = (_View as Visual).PointToScreen(new Point(line.TextLeft, line.TextTop - _View.ViewportTop));
					return new Rect(topLeft.X, topLeft.Y, line.TextWidth, line.TextHeight);
				});
			}
		}
	}
}
