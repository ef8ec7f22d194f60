/*
 * Declares a call-tree node contract and the address record each node carries. Nodes expose
 * inclusive and exclusive sample counts as int and times as long, and HasChildren can be checked
 * without enumerating GetChildren.
 */
using System;
using System.Collections.Generic;

namespace LanlaLix
{
	public enum CallTreeNodeType
	{
		Function,
		Line,
		InterruptHandler,
		PseudoEntry,
		RelationsEntry,
	}

	public interface ICallTreeNode
	{
		string UniqueID { get; }
		AddressInfo Info { get; }
		CallTreeNodeType Type { get; }
		int InclusiveSamples { get; }
		int ExclusiveSamples { get; }
		long InclusiveTime { get; }
		long ExclusiveTime { get; }
		bool HasChildren { get; }

		IEnumerable<ICallTreeNode> GetChildren();
	}


	public struct AddressInfo
	{
		public UInt64 Address;
		public string SourceFile;
		public string FunctionName;
		public UInt64 FunctionAddr;
		public Int32 LineNumber;
	}
}
