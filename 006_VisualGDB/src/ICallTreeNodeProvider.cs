/*
 * Call tree data that also lists its nodes for a given context object.
 */
using System.Collections.Generic;
using LanlaLix;

public interface ICallTreeNodeProvider : CallTreeData
{
    IEnumerable<ICallTreeNode> GetNodeList(object context);
}
