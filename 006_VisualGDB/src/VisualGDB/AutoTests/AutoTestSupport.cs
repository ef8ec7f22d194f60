/*
 * Holds serializable criteria that automated tests use to find WPF controls and automation peers,
 * plus a snapshot of header-discovery counters. WPFControlSearchRequest.IsMatch filters a
 * DependencyObject by class name, name or automation ID, and control type. It fetches a peer
 * through GetPeer only when a type is required. AutomationPeerSearchRequest.IsMatch filters a peer
 * already in hand. In both, a null criterion skips that check.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Reflection;
using System.Windows.Automation.Peers;

namespace VisualGDB.AutoTests
{
	[Serializable]
	public struct HeaderDiscoveryStateSnapshot
	{
		public int ResolvedHeaderCount;
		public int UnresolvedHeaderCount;
		public int DiscoveredDirectoryCount;
		/// <summary>
		/// Counts of 5/0/2 give true, but 5/0/0 give false because no directory was found. The
		/// property cannot be true together with IsDoneWithMissing.
		/// </summary>
		public bool IsDoneWithNoMissing { get { return ResolvedHeaderCount > 0 && UnresolvedHeaderCount == 0 && DiscoveredDirectoryCount > 0; } }
		public bool IsDoneWithMissing { get { return UnresolvedHeaderCount > 0; } }
		public bool IsInactive { get { return ResolvedHeaderCount == 0 && UnresolvedHeaderCount == 0 && DiscoveredDirectoryCount == 0; } }
	}

	[Serializable]
	public struct WPFControlSearchRequest
	{
		public AutomationControlType? Type;
		public string WPFClassName;
		public string NameOrAutomationID;

		public bool IsMatch(DependencyObject ctl)
		{
			if (ctl == null)
				return false;

			if (WPFClassName != null && ctl.GetType().Name != WPFClassName)
				return false;

			// Either the automation ID or, for a FrameworkElement, its Name must equal the value.
			// Other DependencyObjects can match only by automation ID.
			if (NameOrAutomationID != null && (AutomationProperties.GetAutomationId(ctl) != NameOrAutomationID && (ctl as FrameworkElement)?.Name != NameOrAutomationID)) // There are a few mechanisms for using these...
				return false;

			if (Type.HasValue)
			{
				var peer = AutomationPeerSearchRequest.GetPeer(ctl);
				if (peer == null || peer.GetAutomationControlType() != Type.Value)
					return false;
			}
 
			return true;
		}
	}

	[Serializable]
	public class AutomationPeerSearchRequest
	{
		public AutomationControlType? Type;
		public string NameSubstring;
		public static AutomationPeer GetPeer(DependencyObject ctl)
		{
			// GetAutomationPeer is non-public, so it is reached by reflection. A type without it
			// yields null, which IsMatch treats as no match.
			var mi = ctl.GetType().GetMethod("GetAutomationPeer", BindingFlags.Instance | BindingFlags.NonPublic);
			if (mi == null)
				return null;

			return mi.Invoke(ctl, new object[0]) as AutomationPeer;
		}

		public bool IsMatch(AutomationPeer peer)
		{
			if (peer == null)
				return false;

			if (Type.HasValue && peer.GetAutomationControlType() != Type.Value)
				return false;

			if (NameSubstring != null)
			{
				var name = peer.GetName();
				// The test is case-sensitive, so "Build" does not match a peer named "build
				// output".
				if (name.IndexOf(NameSubstring) == -1)
					return false;
			}

			return true;
		}
	}
}
