/*
 * Wraps a jump node and adapts it to the code-jump plane interfaces. It builds user-facing labels
 * and counts from the node's jump kind, and it splits raw incoming and outgoing search results
 * into the two directions that kind calls for. Applicability, relation kind and overlap checks are
 * delegated to the node.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using VisualGDB.Backend.JalsaVio;
using VisualGDB.WPF;
using ZalmeZa;
using MeldeTia.Tools;

internal class CodeJumpItem : ICodeJumpPlaneEx, ICodeJumpPlane, IJumpPlaneResolver
{
	public readonly JumpNode Node;

	public CodeJumpItem(JumpNode node)
	{
		Node = node;
	}

	public override string ToString()
	{
		return Node.ToString();
	}

	public string Name => Node.ToString();

	public bool IsQuickInfo => false;

	public bool ShowsLabels
	{
		get
		{
			// Only cross-reference planes show labels.
			return Node.CodeJumpKind == JumpKind.CrossReference;
		}
	}

	public string BuildJumpLabel(SymbolKind symbol, int numIncomingResults, int numOutgoingResults, bool fromStatusBar)
	{
		// Each listed case sets both labels and the text shown when nothing is found; unlisted
		// kinds return an empty string before these are read.
		CountLabel incoming, outgoing;
		string none;
		switch (Node.CodeJumpKind)
		{
			case JumpKind.BaseClass:
				outgoing = new CountLabel("base class", "base classes");
				incoming = new CountLabel("child class", "child classes");
				none = "no base/child classes";
				break;
			case JumpKind.Reimplementations:
				outgoing = new CountLabel("overridden method");
				incoming = new CountLabel("overriding method");
				none = "no overrides";
				break;
			case JumpKind.CrossReference:
				incoming = new CountLabel("incoming call");
				outgoing = new CountLabel("outgoing call");
				none = "no calls";
				break;
			case JumpKind.DataUse:
				incoming = new CountLabel("data use");
				// Kinds with one noun reuse the same label for both directions, so both counts
				// read alike.
				outgoing = incoming;
				none = "no data uses";
				break;
			case JumpKind.Implementations:
				if (CodeQueries.IsFunctionPointerVariable(symbol))
				{
					incoming = new CountLabel("assigned pointer");
					outgoing = incoming;
					none = "no assigned pointers";
				}
				else
				{
					incoming = new CountLabel("implementation");
					outgoing = incoming;
					none = "no implementations";
				}
				break;
			case JumpKind.DataInstances:
				if (CodeQueries.IsEnumeration(symbol))
				{
					incoming = new CountLabel("instance");
					outgoing = incoming;
				}
				else
				{
					incoming = new CountLabel("type");
					outgoing = incoming;
				}
				none = "no instances";
				break;
			case JumpKind.TypeReferences:
				incoming = new CountLabel("type reference");
				outgoing = incoming;
				none = "no type references";
				break;
			case JumpKind.Allocators:
				incoming = new CountLabel("allocation/deletion", "allocations/deletions");
				outgoing = incoming;
				none = "no allocations/deletions";
				break;
			default:
				return "";
		}

		// Zero counts format to null and are dropped. For BaseClass with numIncomingResults 2 and
		// numOutgoingResults 0, this yields "2 base classes"; when both are zero, the joined
		// string is empty and the none text is used instead.
		var result = string.Join(" and ", new[] { outgoing.FormatCount(numIncomingResults), incoming.FormatCount(numOutgoingResults) }.WhereNotNullArray());
		if (result == "")
			result = none;

		if (fromStatusBar)
			result = "Found " + result;

		return result;
	}

	public struct CountLabel
	{
		public readonly string Singular;
		public readonly string Plural;

		public CountLabel(string singular, string plural = null)
		{
			Singular = singular;
			Plural = plural;
		}

		public string FormatCount(int numElements, bool hideZero = true)
		{
			if (numElements == 0 && hideZero)
				return null;
			// Without an explicit plural, the singular plus "s" is used: 1 gives "1 data use" and
			// 3 gives "3 data uses". An explicit plural covers irregular forms such as "classes".
			return numElements + " " + (numElements == 1 ? Singular : Plural ?? Singular + "s");
		}
	}

	public string GetJumpLabel(SymbolKind symbol)
	{
		switch (Node.CodeJumpKind)
		{
			case JumpKind.CrossReference:
				return "calls";
			case JumpKind.Reimplementations:
				return "overrides";
			case JumpKind.BaseClass:
				return "children";
			case JumpKind.DataUse:
				return "uses";
			case JumpKind.Implementations:
				if (CodeQueries.IsFunctionPointerVariable(symbol))
					return  "assigned pointers";
				return "implementations";
			case JumpKind.DataInstances:
				return "instances";
			case JumpKind.TypeReferences:
				return "type references";
			case JumpKind.Allocators:
				if (CodeQueries.IsFunctionPointerVariable(symbol))
					return "allocated/deleted types";
				return "allocating/deleting functions";
			default:
				return null;
		}
	}

	public CodeMapRelationKind Targets
	{
		get
		{
			return Node.GetRelationKind();
		}
	}

	public void ComputeJumpTargets(SymbolKind sourceSymbol, GlobalSymbolSearch.ProjectSymbol[] incomingLocations, GlobalSymbolSearch.ProjectSymbol[] outgoingLocations, out GlobalSymbolSearch.ProjectSymbol[] incoming, out GlobalSymbolSearch.ProjectSymbol[] outgoing)
	{
		switch (Node.CodeJumpKind)
		{
			case JumpKind.Implementations:
				// For a function pointer variable, the incoming results stay incoming; otherwise
				// the same incoming results are reported as outgoing. In both cases the other
				// direction is null.
				if (CodeQueries.IsFunctionPointerVariable(sourceSymbol))
				{
					incoming = incomingLocations;
					outgoing = null;
				}
				else
				{
					incoming = null;
					outgoing = incomingLocations;
				}
				break;
			case JumpKind.DataUse:
				// Results are re-split by whether their location is callable: non-callable
				// incoming results plus callable outgoing ones form one side, and the rest form
				// the other.
				incoming = incomingLocations.Where(l => !l.Location.IsCallable()).Concat(outgoingLocations.Where(l => l.Location.IsCallable())).ToArray();
				outgoing = incomingLocations.Where(l => l.Location.IsCallable()).Concat(outgoingLocations.Where(l => !l.Location.IsCallable())).ToArray();
				break;
			case JumpKind.Allocators:
				// Both arrays are merged and re-split by reference kind: deallocations become
				// incoming and allocations outgoing, while references of any other kind are
				// dropped.
				incoming = incomingLocations.Concat(outgoingLocations).Where(l => CodeQueries.GetReferenceKind(l.Location.ReferenceType) == ReferenceKind.Deallocation).ToArray();
				outgoing = incomingLocations.Concat(outgoingLocations).Where(l => CodeQueries.GetReferenceKind(l.Location.ReferenceType) == ReferenceKind.Allocation).ToArray();
				break;
			case JumpKind.TypeReferences:
				// Type references swap the two directions.
				incoming = outgoingLocations;
				outgoing = incomingLocations;
				break;
			default:
				incoming = incomingLocations;
				outgoing = outgoingLocations;
				break;
		}
	}

	public bool CanJumpTo(SymbolKind symbol)
	{
		return Node.CheckApplicabilityToSymbol(symbol);
	}

	public bool OverlapsWith(ICodeJumpPlaneEx other)
	{
		// The overlap is tested in both orders, and planes that are not CodeJumpItem never
		// overlap.
		if (other is CodeJumpItem item)
			return Node.Overlaps(item.Node) || item.Node.Overlaps(Node);
		else
			return false;
	}
}
